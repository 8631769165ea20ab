using System.Diagnostics;
using System.Globalization;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Enums;
using TradeApp.Setup.BA.Localization;
using TradeApp.Setup.BA.PackageInfo;
using WixToolset.Mba.Core;

// The Localizer is one instance for the whole process: tests that switch its language run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TradeApp.Setup.Tests;

/// <summary>
/// The installer's checks as the bootstrapper application runs them, with the WiX engine played by
/// the stand-in: bundle variables, formatted folders, the command line and the engine's log.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    private const int SchemaVersion = 1;
    private readonly List<string> _folders = new();

    public void Dispose()
    {
        foreach (string folder in _folders)
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void NewInstall_BundleVariablesGiveTheIdentityAndTheDefaultFolderIsAccepted()
    {
        StandInEngine engine = BundleEngine();
        string root = NewFolder();
        // The trailing separator is needed because "[LocalAppDataFolder]TradeApp" formats by
        // joining the text as it is. A root "/tmp/s" gives "/tmp/s/TradeApp" only with the
        // separator added.
        engine.SetVariableString("LocalAppDataFolder", root + Path.DirectorySeparatorChar, false);
        engine.SetVariableString("INSTALLFOLDER", "[LocalAppDataFolder]TradeApp", false);

        InstallerProductIdentity identity = InstallerProductIdentity.Load(engine);
        var safety = new InstallationSafetyService(identity);
        string installFolder = engine.FormatString(engine.GetVariableString("INSTALLFOLDER"));

        // The bundle gives " crypto " with spaces and a lower-case upgrade code without braces.
        // Load trims the first and brings the second to upper case in braces.
        Assert.Equal("crypto", identity.ProductId);
        Assert.Equal("{5B0AC4E2-1F3D-4C6B-9A77-2E8D1C0F4A10}", identity.LegacyMsiUpgradeCode);
        Assert.Equal(Path.Combine(root, "TradeApp"), installFolder);
        // An empty scan with error code 0 leaves nothing to object to.
        Assert.True(safety.ValidateLegacyInstallations(new WindowsInstallerProductScanResult(Array.Empty<InstalledMsiProduct>(), 0)).IsSafe);
        // The default folder passes both before it exists and after it is created empty.
        Assert.True(safety.ValidateInstallDirectory(installFolder).IsSafe);
        Directory.CreateDirectory(installFolder);
        Assert.True(safety.ValidateInstallDirectory(installFolder).IsSafe);
        Assert.Equal(Localizer.Instance["InstallationSafetySelectDirectory"], safety.ValidateInstallDirectory(" ").ErrorMessage);
    }

    [Fact]
    public void BundleIdentity_MissingVariableOrBadSchemaVersionIsRefused()
    {
        StandInEngine engine = BundleEngine();
        // A sign is refused even though "+1" reads as 1 under the default integer rules.
        engine.SetVariableString("MANIFESTSCHEMAVERSION", "+1", false);
        Assert.Throws<InvalidOperationException>(() => InstallerProductIdentity.Load(engine));

        engine = BundleEngine();
        // A value of only spaces counts as missing, and the error names the variable.
        engine.SetVariableString("MAINEXECUTABLENAME", " ", false);
        InvalidOperationException missing = Assert.Throws<InvalidOperationException>(() => InstallerProductIdentity.Load(engine));
        Assert.Contains("MAINEXECUTABLENAME", missing.Message);
    }

    [Fact]
    public void InstallFolder_ThisProductsManifestOrNoneIsAcceptedAndADamagedOneRefused()
    {
        var safety = new InstallationSafetyService(InstallerProductIdentity.Load(BundleEngine()));
        string folder = NewFolder();
        // Files other than a manifest don't make a folder belong to a product.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{}");
        Assert.True(safety.ValidateInstallDirectory(folder).IsSafe);

        // The product id is matched ignoring case and surrounding spaces.
        WriteManifest(folder, SchemaVersion, " CRYPTO ");
        Assert.True(safety.ValidateInstallDirectory(folder).IsSafe);

        // A manifest with another schema version is refused as damaged, even with the right
        // product id.
        WriteManifest(folder, SchemaVersion + 1, "crypto");
        Assert.Equal(Localizer.Instance["InstallationSafetyInvalidManifest"], safety.ValidateInstallDirectory(folder).ErrorMessage);

        // Truncated JSON reads as Invalid rather than throwing.
        File.WriteAllText(Path.Combine(folder, ProductManifestReader.FileName), "{ \"schemaVersion\": ");
        Assert.Equal(ProductManifestReadState.Invalid, ProductManifestReader.Read(folder, SchemaVersion).State);
    }

    [Fact]
    public void InstallFolder_HoldingAnotherProductsManifestIsRefused()
    {
        var safety = new InstallationSafetyService(InstallerProductIdentity.Load(BundleEngine()));
        string folder = WriteManifest(NewFolder(), SchemaVersion, "prop");

        InstallationSafetyResult result = safety.ValidateInstallDirectory(folder);

        Assert.False(result.IsSafe);
        // The message takes the id found in the folder first, then this product's id.
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Localizer.Instance["InstallationSafetyOtherProductDirectory"], "prop", "crypto"), result.ErrorMessage);
    }

    [Fact]
    public void LegacyMsiScan_OnlyEarlierInstallationsOfThisProductAreSafe()
    {
        // Each product is built as the scanner builds it: the manifest read from the folder
        // Windows Installer reports, or from no folder when it reports none.
        var safety = new InstallationSafetyService(InstallerProductIdentity.Load(BundleEngine()));
        InstalledMsiProduct Found(string? folder) =>
            new InstalledMsiProduct("{11111111-2222-3333-4444-555555555555}", folder, ProductManifestReader.Read(folder, SchemaVersion));
        InstallationSafetyResult Validate(InstalledMsiProduct product, uint errorCode = 0) =>
            safety.ValidateLegacyInstallations(new WindowsInstallerProductScanResult(new[] { product }, errorCode));

        InstalledMsiProduct crypto = Found(WriteManifest(NewFolder(), SchemaVersion, "crypto"));
        Assert.True(Validate(crypto).IsSafe);
        // A nonzero error code fails the scan even when every product found is this one, and the
        // code goes into the message.
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Localizer.Instance["InstallationSafetyWindowsInstallerInspectionFailed"], 1610u), Validate(crypto, 1610).ErrorMessage);
        Assert.Equal(Localizer.Instance["InstallationSafetyUnknownLegacy"], Validate(Found(null)).ErrorMessage);
        // A prop manifest has its own message; any other product id is unsupported.
        Assert.Equal(Localizer.Instance["InstallationSafetyLegacyProp"], Validate(Found(WriteManifest(NewFolder(), SchemaVersion, "Prop"))).ErrorMessage);
        Assert.Equal(Localizer.Instance["InstallationSafetyUnsupportedLegacy"], Validate(Found(WriteManifest(NewFolder(), SchemaVersion, "charts"))).ErrorMessage);
    }

    [Fact]
    public void SilentUpdate_WaitsForTheCopyRunningFromTheTargetFolderOnly()
    {
        // The product is /bin/sleep copied under the main executable's name, so the copies differ
        // only by the folder they run from.
        Assert.SkipUnless(File.Exists("/bin/sleep"), "needs /bin/sleep to stand for the running product");
        StandInEngine engine = BundleEngine();
        InstallerProductIdentity identity = InstallerProductIdentity.Load(engine);
        string target = WriteManifest(NewFolder(), SchemaVersion, "crypto");
        var command = new StandInCommand { Action = LaunchAction.Modify, Display = Display.None, CommandLine = "\"" + target + "\"" };
        // The command line carries the folder in quotes; the waiter gets it without them.
        string path = command.CommandLine.Trim('\"');
        Assert.True(new InstallationSafetyService(identity).ValidateInstallDirectory(path).IsSafe);

        using Process inTarget = StartCopy(path, identity.MainExecutableName, "1.5");
        using Process elsewhere = StartCopy(NewFolder(), identity.MainExecutableName, "60");
        try
        {
            Stopwatch waited = Stopwatch.StartNew();
            // This must return once the 1.5 s copy in the target exits and must not wait for the
            // 60 s copy elsewhere.
            ProductProcessWaiter.WaitForExit(path, identity, engine);

            Assert.True(inTarget.HasExited);
            Assert.False(elsewhere.HasExited);
            // The lower bound shows it really waited; the upper stays well below the other copy's
            // 60 s.
            Assert.InRange(waited.Elapsed.TotalSeconds, 0.5, 30);
        }
        finally
        {
            // Kill the other copy so it does not outlive the test; Dispose then deletes its
            // folder.
            elsewhere.Kill();
            elsewhere.WaitForExit();
        }
    }

    [Fact]
    public void ModeTexts_EveryModeHasItsOwnTextsInEveryOfferedLanguage()
    {
        string englishDowngrade = null;
        foreach (string culture in new[] { Localizer.EnglishCode, Localizer.RussianCode, Localizer.UkrainianCode, Localizer.SpanishCode })
        {
            // The Localizer is process-wide, so each language is set here and English is restored
            // at the end.
            Localizer.SetLanguage(culture);
            InstallationMode[] modes = Enum.GetValues<InstallationMode>();

            // Every mode's title must be non-empty and differ from every other mode's in the same
            // language.
            Assert.Equal(modes.Length, modes.Select(m => m.TitleText()).Where(t => !string.IsNullOrEmpty(t)).Distinct().Count());
            Assert.Equal(modes.Length, modes.Select(m => m.ResultViewTitleText()).Where(t => !string.IsNullOrEmpty(t)).Distinct().Count());
            Assert.All(modes, m => Assert.Contains("{0}", m.SubtitleText()));

            // English comes first in the array, so this holds the English text. Every later
            // language must differ from it, which catches an untranslated text.
            englishDowngrade ??= InstallationMode.Downgrade.ResultViewTitleText();
            Assert.Equal(culture == Localizer.EnglishCode, englishDowngrade == InstallationMode.Downgrade.ResultViewTitleText());
        }
        Localizer.SetLanguage(Localizer.EnglishCode);
    }

    [Fact]
    public void Localizer_TakesTheSystemLanguageWhenOfferedAndElseEnglish()
    {
        CultureInfo system = CultureInfo.CurrentUICulture;
        var changes = new List<string>();
        EventHandler<string> onChanged = (sender, code) => changes.Add(code);
        Localizer.Instance.OnLanguageChanged += onChanged;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("uk-UA");
            // With no argument the language is taken from CurrentUICulture.
            Localizer.SetLanguage();
            string ukrainian = Localizer.Instance["ButtonCancel"];
            CultureInfo.CurrentUICulture = new CultureInfo("es-ES");
            Localizer.SetLanguage();

            // es-ES reports en-US: Spanish is not taken from the system here, though it can be set
            // by name.
            Assert.Equal(new[] { "uk-UA", "en-US" }, changes);
            Assert.Equal("Cancel", Localizer.Instance["ButtonCancel"]);
            Assert.NotEqual("Cancel", ukrainian);
        }
        finally
        {
            Localizer.Instance.OnLanguageChanged -= onChanged;
            // Restore the culture and the handler; both belong to the whole process.
            CultureInfo.CurrentUICulture = system;
        }
    }

    [Fact]
    public void BundleInfoLoader_ReadsTheBundleDataTheHostWritesBesideTheApplication()
    {
        // Load reads this file from beside its own assembly, so it is written there and deleted
        // afterwards.
        string path = Path.Combine(Path.GetDirectoryName(typeof(BundleInfoLoader).Assembly.Location), "BootstrapperApplicationData.xml");
        File.WriteAllText(path,
            "<BootstrapperApplicationData xmlns=\"http://wixtoolset.org/schemas/v4/BootstrapperApplicationData\">" +
            "<WixBundleProperties DisplayName=\"TradeApp\" LogPathVariable=\"WixBundleLog\" Compressed=\"yes\" />" +
            "<WixPackageProperties Package=\"TradeApp.msi\" DisplayName=\"TradeApp Terminal\" Version=\"2.4.1.0\" Vital=\"yes\" />" +
            "</BootstrapperApplicationData>");
        try
        {
            BundleInfo bundle = BundleInfoLoader.Load();

            Assert.Equal("TradeApp", bundle.BundleAttributes.DisplayName);
            var package = Assert.Single(bundle.Packages);
            Assert.Equal(("TradeApp Terminal", "2.4.1.0"), (package.DisplayName, package.Version));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>The variables the bundle defines for the bootstrapper application.</summary>
    private static StandInEngine BundleEngine()
    {
        var engine = new StandInEngine();
        engine.SetVariableString("PRODUCTID", " crypto ", false);
        engine.SetVariableString("PRODUCTDATADIRECTORYNAME", "TradeApp", false);
        engine.SetVariableString("MANIFESTSCHEMAVERSION", SchemaVersion.ToString(CultureInfo.InvariantCulture), false);
        engine.SetVariableString("LEGACYMSIUPGRADECODE", "5b0ac4e2-1f3d-4c6b-9a77-2e8d1c0f4a10", false);
        engine.SetVariableString("LEGACYMAINEXECOMPONENTGUID", "{8c2f0e6a-3b1d-4e5f-a0b9-7d6c5e4f3a21}", false);
        engine.SetVariableString("MAINEXECUTABLENAME", "TradeApp", false);
        engine.SetVariableString("PRELOADEREXECUTABLENAME", "TradeAppSplash", false);
        return engine;
    }

    private string NewFolder()
    {
        // Each call gets a fresh uniquely named folder; Dispose removes it.
        string folder = Directory.CreateTempSubdirectory("setup-tests-").FullName;
        _folders.Add(folder);
        return folder;
    }

    private static string WriteManifest(string folder, int schemaVersion, string productId)
    {
        // Gives {"schemaVersion": N, "productId": "id"}, the shape ProductManifestReader reads.
        File.WriteAllText(Path.Combine(folder, ProductManifestReader.FileName),
            "{ \"schemaVersion\": " + schemaVersion + ", \"productId\": \"" + productId + "\" }");
        return folder;
    }

    private static Process StartCopy(string folder, string executableName, string seconds)
    {
        string executable = Path.Combine(folder, executableName);
        File.Copy("/bin/sleep", executable);
        return Process.Start(executable, seconds);
    }
}
