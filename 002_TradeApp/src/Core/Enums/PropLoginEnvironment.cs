/*
 * Lists the three Prop login environments, each tagged with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums;

internal enum PropLoginEnvironment
{
    [Description("PropPrimaryServer")]
    Primary,
    [Description("PropBackupServer")]
    Backup,
    [Description("PropTestServer")]
    Test
}
