using WixToolset.Mba.Core;

// Names the factory to the WiX host, which creates the bootstrapper application through it.
[assembly: BootstrapperApplicationFactory(typeof(TradeApp.Setup.BA.BootstrapperApplicationFactory))]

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
