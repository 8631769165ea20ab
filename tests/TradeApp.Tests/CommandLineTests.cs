using TradeApp.Core.Configuration;

namespace TradeApp.Tests;

public class CommandLineTests
{
    [Fact]
    public void LayoutPathArgumentBecomesAnImportOperation()
    {
        // Only the first ":::" splits the argument, so the path keeps the rest. "/other" is
        // ignored.
        var operation = CryptoProfileOperation.Parse(["/layout_path:::/tmp/a:::b.db", "/other"]);

        Assert.NotNull(operation);
        Assert.Equal(CryptoProfileOperationKind.Import, operation!.Kind);
        Assert.Equal("/tmp/a:::b.db", operation.Path);
    }

    [Fact]
    public void TwoActionsOrAMissingPathAreRefused()
    {
        // Two actions at once, or a path option with no path, throw; an unknown option gives null.
        Assert.Throws<ArgumentException>(() => CryptoProfileOperation.Parse(["/layout_reset", "/layout_path:::x"]));
        Assert.Throws<ArgumentException>(() => CryptoProfileOperation.Parse(["/layout_path"]));
        Assert.Null(CryptoProfileOperation.Parse(["/unknown"]));
    }
}
