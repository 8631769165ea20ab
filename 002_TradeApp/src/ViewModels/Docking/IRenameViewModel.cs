using System.Reactive;
using ReactiveUI;
using TradeApp.ViewModels.Docking.FloatingWindows;

namespace TradeApp.ViewModels.Docking;

/// <summary>
/// Puts a view model in or out of inline rename mode.
/// </summary>
internal interface IRenameViewModel{
    public ReactiveCommand<Unit, Unit> RenameCommand{ get; set; }
    bool IsRenamingMode { get; set; }
}
