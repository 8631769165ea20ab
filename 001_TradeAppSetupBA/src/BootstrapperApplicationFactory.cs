using WixToolset.Mba.Core;

namespace TradeApp.Setup.BA
{
    public class BootstrapperApplicationFactory : BaseBootstrapperApplicationFactory
    {
        /// <summary>
        /// Entry point the WiX host calls to create the bootstrapper application, passing the
        /// command line along.
        /// </summary>
        protected override IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand)
        {
            return new BA(engine, bootstrapperCommand);
        }
    }
}
