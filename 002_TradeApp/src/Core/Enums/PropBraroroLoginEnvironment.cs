/*
 * Login server choice: primary, backup or test, each tagged with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum PropBraroroLoginEnvironment
    {
        [Description("PropPrimaryServer")]
        Primary,
        [Description("PropBackupServer")]
        Backup,
        [Description("PropTestServer")]
        Test
    }
}
