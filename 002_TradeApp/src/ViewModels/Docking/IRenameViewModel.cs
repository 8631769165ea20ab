/*
 * View model that can enter renaming mode and run a rename command.
 */
using ReactiveUI;

namespace TradeApp.ViewModels.Docking;

internal interface IRenameViewModel{
    public ReactiveCommand<Unit, Unit> RenameCommand{ get; set; }
    bool IsRenamingMode { get; set; }
}
