/*
 * Turns keyboard input into hotkey command executions and keeps the key bindings in a database.
 * The constructor finds every concrete HotkeyCommand subclass by reflection and makes one instance
 * of each. It then loads the saved bindings, applies version-gated migrations and builds per-type
 * display lists. Key presses arrive by two routes: the static OnKeyDown/OnKeyUp entry points, and
 * a SharpHook global keyboard hook whose events are queued through a channel, converted to
 * Avalonia keys and posted to the UI thread. Both routes share the static PressedKeys set, so a
 * key already recorded by one route is ignored by the other until it is released. Dispatch looks
 * the key and modifiers up in the window's hotkey type, then Default, then DOM; SetKey,
 * SetDefaults and Clear edit the in-memory maps, and SaveToDB writes them back in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using SharpHook;
using SharpHook.Native;

using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.DB;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Windows;
using TradeApp.Windows.DOM.Commands;
using TradeApp.Windows.DOM.Enums;
using TradeApp.Windows.MainWindow.Commands;
using TradeApp.Windows.Tables;

using Braroro.Utils;

using ChartCommands = TradeApp.Windows.Chart.Commands;
using VChartCommands = TradeApp.Windows.ChartNew.Commands;

namespace TradeApp.Core.HotKeys
{
    /// <summary>
    /// The static entry points route through ProgramCore.HotKeysManager rather than through a
    /// particular instance, so key events reach whichever manager is stored there.
    /// </summary>
    internal sealed class HotKeysManager : IDisposable
    {
        /// <summary>
        /// Queue between the hook's worker threads (writers) and ProcessHookEventsAsync (the only
        /// reader). Disabling synchronous continuations keeps a hook thread from running the
        /// reader's loop inline inside TryWrite.
        /// </summary>
        private readonly Channel<HookEvent> _hookEvents = Channel.CreateUnbounded<HookEvent>(new UnboundedChannelOptions { SingleReader = true,
                                                                                                                         AllowSynchronousContinuations = false });
        /// <summary>
        /// Dispatch lookup: for each hotkey type, the bound key combination mapped to its command.
        /// Commands whose Value is null are not in it, so SaveToDB reads the bindings to persist
        /// from here.
        /// </summary>
        private readonly Dictionary<HotkeyType, Dictionary<HotKey, HotkeyCommand>> _commandsByType;
        /// <summary>
        /// Commands flagged IsUnique; SetKey refuses to give any other command a key that one of
        /// these already holds, whatever its type.
        /// </summary>
        private readonly HashSet<HotkeyCommand> _uniqueCommands = [];
        /// <summary>
        /// One entry per command class, used by the Type indexer; SetCommandHotkey refreshes it
        /// even when the binding is set to null.
        /// </summary>
        private readonly Dictionary<Type, HotkeyCommand> _commandsByClass;
        /// <summary>
        /// Every instance created by the reflection scan. Defaults, clearing, migrations and
        /// display lists all iterate this list, and it is not extended after the constructor.
        /// </summary>
        private readonly List<HotkeyCommand> _allCommands;
        /// <summary>
        /// Per-type lists of all commands, bound or not, sorted by VisualOrder. They are built once
        /// at the end of LoadFromDB.
        /// </summary>
        private readonly Dictionary<HotkeyType, List<HotkeyCommand>> _orderedCommandsByType = [];
        /// <summary>
        /// Hold commands whose key-down has executed, mapped to the window they ran against;
        /// KeyWasUp fires and removes them when a matching key is released.
        /// </summary>
        private readonly Dictionary<HotkeyCommand, IWindow> _heldCommands = [];
        /// <summary>
        /// Cancels the current global hook run; RunGlobalHookAsync's finally block nulls and
        /// disposes it when that run ends.
        /// </summary>
        private CancellationTokenSource _hookCancellation;
        private Task _hookTask;

        /// <summary>
        /// Guards PressedKeys, which is touched from the UI thread and from the hook's consumer
        /// thread.
        /// </summary>
        private static readonly Lock PressedKeysLock = new();
        /// <summary>
        /// Keys currently held, after normalization. An Add that returns false marks a repeat or a
        /// key already seen by the other input route, and that event is dropped.
        /// </summary>
        private static readonly HashSet<Key> PressedKeys = [];
        /// <summary>
        /// Table from a Key's integer value to its modifier flag; filled in the static constructor.
        /// </summary>
        private static readonly KeyModifiers[] KeyModifiersByKey;
        /// <summary>
        /// Table from a Key's integer value to the key it is treated as, so Oem punctuation and the
        /// matching numpad keys hit the same bindings.
        /// </summary>
        private static readonly Key[] NormalizedKeys;
        /// <summary>
        /// Table from a SharpHook key code to an Avalonia Key, precomputed with ConvertKeyCode so
        /// each hook event costs one array read.
        /// </summary>
        private static readonly Key[] KeyCodeMap;

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor on each matching type,
        /// or the constructor throws. Only assemblies whose AssemblyCompanyAttribute equals the
        /// fixed company string are scanned, so command classes anywhere else are never registered.
        /// </summary>
        internal HotKeysManager()
        {
            State = true;
            _allCommands = [];

            Type commandBaseType = typeof(HotkeyCommand);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyCompanyAttribute company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
                if (company == null || company.Company != "Braroro")
                    continue;

                // Keeps concrete classes derived from HotkeyCommand and skips the base type
                // itself, so each command class yields exactly one instance.
                foreach (Type type in assembly.GetTypes().Where(tp => tp != commandBaseType && tp.IsClass && !tp.IsAbstract && commandBaseType.IsAssignableFrom(tp)))
                {
                    HotkeyCommand command = (HotkeyCommand)Activator.CreateInstance(type);
                    _allCommands.Add(command);
                    if (command.IsUnique)
                    {
                        _uniqueCommands.Add(command);
                    }
                }
            }

            // The maps must exist before LoadFromDB, which fills them either from stored rows or
            // through SetDefaults.
            _commandsByType = [];
            _commandsByClass = [];
            LoadFromDB();
        }

        /// <summary>
        /// When false, the public Handle refuses every key press; KeyWasUp is not gated, so held
        /// commands still receive their release.
        /// </summary>
        public bool State { get => _state;
                            set => _state = value; }
        /// <summary>
        /// True only while SaveToDB is running, including its rollback path; the finally block
        /// resets it.
        /// </summary>
        public bool IsSaving { get => _isSaving;
                               private set => _isSaving = value; }

        /// <summary>
        /// The two DOM mouse settings are persisted as extra rows in the hotkeys table under fixed
        /// IDs and restored in LoadFromDB.
        /// </summary>
        internal MouseWheelBtnCommandType DomMouseWheelBtnCommand { get => _domMouseWheelBtnCommand;
                                                                    set => _domMouseWheelBtnCommand = value; }
        internal MouseTradeType DomMouseTradeTypeCommand { get => _domMouseTradeTypeCommand;
                                                           set => _domMouseTradeTypeCommand = value; }
        private bool _state;
        private bool _isSaving;
        private MouseWheelBtnCommandType _domMouseWheelBtnCommand;
        private MouseTradeType _domMouseTradeTypeCommand;

        /// <summary>
        /// Throws KeyNotFoundException instead of returning null, so callers asking for an
        /// unregistered command class fail immediately.
        /// </summary>
        public HotkeyCommand this[Type type]
        {
            get
            {
                if (!_commandsByClass.TryGetValue(type, out HotkeyCommand command))
                {
                    throw new KeyNotFoundException($"Command with type {type.Name} not found.");
                }
                return command;
            }
        }
        /// <summary>
        /// Returns an empty sequence for a type that has no commands. Results include unbound
        /// commands, in VisualOrder.
        /// </summary>
        public IEnumerable<HotkeyCommand> this[HotkeyType hotkeyType] => _orderedCommandsByType.TryGetValue(hotkeyType, out List<HotkeyCommand> commands) ? commands : Enumerable.Empty<HotkeyCommand>();
        /// <summary>
        /// Null when the type has no bindings or the key combination is unbound.
        /// </summary>
        public HotkeyCommand this[HotkeyType hotkeyType, HotKey hotkey] => _commandsByType.GetValueOrDefault(hotkeyType)?.GetValueOrDefault(hotkey);

        /// <summary>
        /// Returns true as soon as one lookup executes a command. onlyHold restricts execution to
        /// hold commands, force skips the main-window focus requirement, and isKeyUp lets only hold
        /// commands act.
        /// </summary>
        public bool Handle(IWindow window, KeyEventArgs args, bool isKeyUp, bool onlyHold = false, bool force = false)
        {
            if (!State || window == null)
            {
                return false;
            }

            // A fresh args object carries only the normalized key and modifiers, so the caller's
            // args are left untouched and Oem punctuation matches numpad bindings.
            args = new KeyEventArgs
            {
                Key = NormalizeKey(args.Key),
                KeyModifiers = args.KeyModifiers,
            };

            // The window's own hotkey type is tried first, so its binding wins over a Default or
            // DOM command on the same keys.
            bool result = Handle(window.HotkeyType, window, args, isKeyUp, onlyHold, force, false);

            if (!result)
            {
                result = Handle(HotkeyType.Default, window, args, isKeyUp, onlyHold, force, false);

                // DOM commands are tried from other window types too, but with onlyGlobal set, so
                // only those flagged IsGlobal can fire. A DOM window skips this pass because its
                // first pass already searched DOM.
                if (!result && window.HotkeyType != HotkeyType.DOM)
                {
                    result = Handle(HotkeyType.DOM, window, args, isKeyUp, onlyHold, force, true);
                }
            }

            return result;
        }
        /// <summary>
        /// Scans all commands, bound or not, asking each whether it can handle the given window
        /// class.
        /// </summary>
        public List<HotkeyCommand> GetHotkeysByWindowType(Type windowType)
        {
            return _allCommands.Where(command => command.CanHandle(windowType)).ToList();
        }
        /// <summary>
        /// Besides switching dispatch on or off, records the new state and the caller-supplied
        /// source in the log.
        /// </summary>
        public void SetState(bool isActive, string source)
        {
            State = isActive;
            ProgramCore.LogManager.Logging(AppNotification.HotkeysStateChanged, new object[] { State, source });
        }
        /// <summary>
        /// Clear(type) first removes the existing bindings for the type, or for all types when
        /// null. Each matching command then gets its DefaultValue through SetCommandHotkey, so when
        /// two defaults collide in one type, the command later in _allCommands holds the key.
        /// </summary>
        public void SetDefaults(HotkeyType? type)
        {
            Clear(type);
            foreach (HotkeyCommand command in _allCommands)
            {
                if (type.HasValue && command.Type != type)
                    continue;

                SetCommandHotkey(command, command.DefaultValue);
            }

            ProgramCore.LogManager.Logging(AppNotification.HotkeysDefaults);
        }
        /// <summary>
        /// Same as Clear(type); Hidden commands still get their defaults back there.
        /// </summary>
        public void SetEmptyHotkeys(HotkeyType? type)
        {
            Clear(type);
        }
        /// <summary>
        /// Empties both maps, then re-registers every command: Hidden ones with their DefaultValue,
        /// the rest with null. As a result _commandsByClass again holds every class afterwards.
        /// </summary>
        public void Clear()
        {
            _commandsByType.Clear();
            _commandsByClass.Clear();

            foreach (HotkeyCommand command in _allCommands)
            {
                SetCommandHotkey(command, command.Group == HotkeyGroup.Hidden ? command.DefaultValue : null);
            }

            ProgramCore.LogManager.Logging(AppNotification.HotkeysCleared);
        }
        /// <summary>
        /// Only entries of the given type are removed, and then those commands are re-registered
        /// the same way Clear does. A null type falls through to the full Clear.
        /// </summary>
        public void Clear(HotkeyType? type)
        {
            if (type.HasValue)
            {
                HotkeyType hotkeyType = type.GetValueOrDefault();
                _commandsByType.Remove(hotkeyType);

                // The keys are copied with ToList before removal, because a dictionary cannot be
                // changed while it is being enumerated.
                _commandsByClass.Where(item => item.Value.Type == hotkeyType)
                                .Select(item => item.Key)
                                .ToList()
                                .ForEach(item => _commandsByClass.Remove(item));

                foreach (HotkeyCommand command in _allCommands)
                {
                    if (command.Type != type)
                        continue;

                    SetCommandHotkey(command, command.Group == HotkeyGroup.Hidden ? command.DefaultValue : null);
                }

                ProgramCore.LogManager.Logging(AppNotification.HotkeysCleared);
            }
            else Clear();
        }
        /// <summary>
        /// Returns null on success, otherwise the command that already owns the key, leaving every
        /// binding unchanged. A null key unbinds the command and skips all conflict checks.
        /// </summary>
        public HotkeyCommand SetKey(HotKey key, HotkeyCommand command)
        {
            // The type's dictionary is created up front so that a successful bind below always has
            // a place to go.
            if (!_commandsByType.TryGetValue(command.Type, out Dictionary<HotKey, HotkeyCommand> commands))
            {
                commands = [];
                _commandsByType.Add(command.Type, commands);
            }

            if (key != null)
            {
                if (command.IsUnique)
                {
                    // A unique command conflicts with the same key in any hotkey type, as long as
                    // a different command holds it there.
                    foreach (KeyValuePair<HotkeyType, Dictionary<HotKey, HotkeyCommand>> item in _commandsByType)
                    {
                        if (item.Value.TryGetValue(key, out HotkeyCommand exists) && !exists.Equals(command))
                        {
                            ProgramCore.LogManager.Logging(AppNotification.HotkeysNotSetted, key);
                            return exists;
                        }
                    }
                }
                else
                {
                    // A normal command is refused a key that any unique command currently uses,
                    // even one in another hotkey type.
                    if (_uniqueCommands.FirstOrDefault(x => x.Value != null && x.Value.Equals(key)) is HotkeyCommand uniqueCommand)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.HotkeysNotSetted, key);
                        return uniqueCommand;
                    }

                    // Otherwise only the command's own type is checked, so the same key may be
                    // bound to different commands in different types.
                    if (commands.TryGetValue(key, out HotkeyCommand exists) && !exists.Equals(command))
                    {
                        ProgramCore.LogManager.Logging(AppNotification.HotkeysNotSetted, key);
                        return exists;
                    }
                }
            }

            // Drops the command's previous key, in every type, before the new one is set. That is
            // also why Add cannot hit a duplicate when the same command is rebound to its current
            // key.
            RemoveInvalidCommand(command);

            command.Value = key;

            if (key != null)
            {
                commands.Add(key, command);
            }

            ProgramCore.LogManager.Logging(AppNotification.HotkeysSetted, new object[] { command.Name, key });

            return null;
        }
        /// <summary>
        /// Public wrapper that logs and rolls back on failure but never throws.
        /// </summary>
        public void SaveToDB(bool applyWal = false)
        {
            SaveToDB(applyWal, false);
        }
        /// <summary>
        /// Cancelling ends RunGlobalHookAsync, whose finally block then unsubscribes and disposes
        /// the hook.
        /// </summary>
        public void Dispose()
        {
            _hookCancellation?.Cancel();
            _hookCancellation?.Dispose();
        }
        /// <summary>
        /// A held command is released when the released key is its main key, or when the released
        /// key is a modifier it uses. For example, a hold command bound to Ctrl+H fires its key-up
        /// when either H or either Ctrl key comes up, with the window recorded at key-down. Always
        /// returns true.
        /// </summary>
        public bool KeyWasUp(Key key)
        {
            KeyModifiers modifiers = CreateKeyModifiers(key);
            KeyValuePair<HotkeyCommand, IWindow>[] groupedCommands = _heldCommands.Where(x => x.Key.Value != null 
                                                                                           && (x.Key.Value.Key == key 
                                                                                               || (modifiers != 0 && (x.Key.Value.Modifiers & modifiers) != 0))).ToArray();
            // The candidates are copied into an array first, and each entry is removed before it
            // executes, so a release fires only once even if another key-up follows.
            foreach ((var command, var window) in groupedCommands)
            {
                _heldCommands.Remove(command);
                command.Command.Execute(new HotkeyCommandArgs(window, true));
            }
            
            return true;
        }
        /// <summary>
        /// A running hook is cancelled and awaited before the new one starts. Creating the new
        /// token source only afterwards matters, because the old run's finally block nulls and
        /// disposes whatever _hookCancellation holds when it exits.
        /// </summary>
        public async Task StartGlobalHookAsync()
        {
            if (_hookTask != null)
            {
                if (_hookCancellation != null)
                {
                    await _hookCancellation.CancelAsync().ConfigureAwait(continueOnCapturedContext: false);
                }

                try
                {
                    await _hookTask.ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (OperationCanceledException) { }
                finally
                {
                    _hookTask = null;
                }
            }

            _hookCancellation = new CancellationTokenSource();
            _hookTask = RunGlobalHookAsync(_hookCancellation.Token);
        }

        /// <summary>
        /// ORs together the modifier flags of all given keys; for example {LeftCtrl, RightShift, A}
        /// gives Control | Shift.
        /// </summary>
        internal static KeyModifiers CreateKeyModifiers(HashSet<Key> keys)
        {
            KeyModifiers modifiers = 0;
            foreach (Key key in keys)
            {
                modifiers |= KeyModifiersByKey[(int)key];
            }
            return modifiers;
        }
        /// <summary>
        /// Left and right variants give the same flag; every other key gives 0.
        /// </summary>
        internal static KeyModifiers CreateKeyModifiers(Key key)
        {
            switch (key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    return KeyModifiers.Shift;
                case Key.LeftAlt:
                case Key.RightAlt:
                    return KeyModifiers.Alt;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    return KeyModifiers.Control;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// The key is removed from PressedKeys before release handling, so the next press of it
        /// counts as new. Key.None is ignored.
        /// </summary>
        internal static bool OnKeyUp(KeyEventArgs keyEventArgs)
        {
            var key = NormalizeKey(keyEventArgs.Key);
            if (key == Key.None)
                return false;

            using (PressedKeysLock.EnterScope())
            {
                PressedKeys.Remove(key);
            }

            return ProgramCore.HotKeysManager.KeyWasUp(key);
        }
        /// <summary>
        /// True only for the Shift, Alt and Ctrl keys.
        /// </summary>
        private static bool IsModifierKey(Key key)
        {
            return CreateKeyModifiers(key) != KeyModifiers.None;
        }
        /// <summary>
        /// Returns true when the event was already handled upstream. A key already in PressedKeys,
        /// from auto-repeat or from the hook path, returns false without dispatching.
        /// </summary>
        internal static bool OnKeyDown(KeyEventArgs keyEventArgs)
        {
            if (keyEventArgs.Handled)
                return true;

            IWindow window = ProgramCore.DockingManager.ActiveWindow?.ActiveWindow;
            if (window == null)
            {
                return false;
            }

            var key = NormalizeKey(keyEventArgs.Key);
            if (key == Key.None)
                return false;

            List<KeyEventArgs> virtualArgsByKeyUp = null;
            using (PressedKeysLock.EnterScope())
            {
                if (!PressedKeys.Add(key))
                    return false;

                // Pressing a modifier while other keys are down replays those combinations. For
                // example, holding A and then pressing LeftCtrl yields (LeftCtrl, Control),
                // (LeftCtrl, None) and (A, Control), so Ctrl+A fires even when pressed in reverse
                // order.
                if (IsModifierKey(key) && PressedKeys.Count > 1)
                {
                    virtualArgsByKeyUp = [];

                    KeyModifiers modifier = CreateKeyModifiers(PressedKeys);
                    virtualArgsByKeyUp.Add(new KeyEventArgs { Key = key, KeyModifiers = modifier });
                    virtualArgsByKeyUp.Add(new KeyEventArgs { Key = key, KeyModifiers = KeyModifiers.None });
                    foreach (var k in PressedKeys)
                    {
                        if (!IsModifierKey(k))
                            virtualArgsByKeyUp.Add(new KeyEventArgs { Key = k, KeyModifiers = modifier });
                    }
                }
            }

            if (virtualArgsByKeyUp != null)
            {
                bool handled = false;
                // When the docking host is not an active MainWindow, this value goes in as
                // onlyHold, so only hold commands may run from the replayed combinations.
                var fromGlobalHook = ProgramCore.DockingManager.ActiveWindow?.Host is not MainWindow mainWindow || !mainWindow.IsActive;

                foreach (var args in virtualArgsByKeyUp)
                {
                    handled |= ProgramCore.HotKeysManager.Handle(window, args, false, fromGlobalHook, true);
                }

                return handled;
            }

            // An active tables widget takes the key instead of the docking window. force is set so
            // the main-window focus check in the private Handle is skipped.
            return ProgramCore.HotKeysManager.Handle(MainWindow.TablesWidget is { IsActive: true } ? MainWindow.TablesWidget : window,
                                                     keyEventArgs, false, false, true);
        }
        /// <summary>
        /// Values beyond the table are returned unchanged; inside it, all keys map to themselves
        /// except OemMinus, OemPlus and OemQuestion.
        /// </summary>
        internal static Key NormalizeKey(Key key)
        {
            if ((int)key >= NormalizedKeys.Length)
                return key;

            return NormalizedKeys[(int)key];
        }
        /// <summary>
        /// Replaces the whole table: every row is deleted, then current bindings and the two DOM
        /// mouse settings are inserted and committed together. On failure the error is logged, the
        /// transaction rolled back, and the exception rethrown only when throwOnError is set.
        /// </summary>
        internal void SaveToDB(bool applyWal, bool throwOnError)
        {
            ProgramCore.LogManager.Logging(AppNotification.HotkeysManagerSaving);

            IDbContextTransaction transaction = null;
            IsSaving = true;
            try
            {
                using HotkeysDBContext hotkeysDbContext = new(null);
                transaction = hotkeysDbContext.Database.BeginTransaction();

                // ExecuteDelete runs directly in the database inside the open transaction, so a
                // later failure rolls the delete back too.
                _ = hotkeysDbContext.Hotkeys.ExecuteDelete();

                // Distinct keeps a command registered under keys in several types from being
                // written twice.
                foreach (HotkeyCommand command in _commandsByType.SelectMany(typeItem => typeItem.Value.Values).Distinct())
                {
                    if (command.Value != null)
                        hotkeysDbContext.Hotkeys.Add(new DBSettingItem(command.Name, command.Value.ToString()));
                }

                // These two rows mean the table is never empty after a save, so LoadFromDB does
                // not fall back to defaults even when every hotkey was cleared.
                hotkeysDbContext.Hotkeys.Add(new DBSettingItem("DomMouseWheelBtnCommand", DomMouseWheelBtnCommand.AsString()));
                hotkeysDbContext.Hotkeys.Add(new DBSettingItem("DomMouseTradeTypeCommand", DomMouseTradeTypeCommand.AsString()));
                _ = hotkeysDbContext.SaveChanges();
                transaction.Commit();

                // The WAL step runs only after commit and needs an open connection, which EF Core
                // may already have closed by then.
                if (applyWal)
                {
                    if (hotkeysDbContext.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                    {
                        hotkeysDbContext.Database.OpenConnection();
                    }

                    WalAndSynchronousInterceptor.ApplyWALAndCleanup(hotkeysDbContext.Database.GetDbConnection());
                }

                ProgramCore.LogManager.Logging(AppNotification.HotkeysManagerSaved);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.DBSavingHotkeysError, ex);

                // transaction is still null if BeginTransaction itself threw.
                DBUtility.Rollback(transaction, DBUtility.RollbackType.HotkeysManager);

                if (throwOnError)
                    throw;
            }
            finally
            {
                transaction?.Dispose();
                IsSaving = false;
            }
        }
        /// <summary>
        /// The cast to ushort makes the value non-negative, so in practice only codes past the end
        /// of the table return Key.None.
        /// </summary>
        private static Key MapKeyCode(KeyCode keyCode)
        {
            int code = (ushort)keyCode;
            if (code < 0 || code >= KeyCodeMap.Length)
            {
                return Key.None;
            }

            return KeyCodeMap[code];
        }
        /// <summary>
        /// Each range below relies on both enums numbering that run of keys contiguously. Codes not
        /// handled by a range or the switch become Key.None.
        /// </summary>
        private static Key ConvertKeyCode(KeyCode keyCode)
        {
            var code = (ushort)keyCode;

            // Function keys F1-F12: KeyCode F1 = 112 .. F12 = 123; Avalonia F1..F24 = 90..113 (sequential)
            if (keyCode >= KeyCode.VcF1 && keyCode <= KeyCode.VcF12)
            {
                return (Key)((int)Key.F1 + (code - (ushort)KeyCode.VcF1));
            }

            // F13-F24: SharpHook F13 = 61440 .. F24 = 61451
            if (keyCode >= KeyCode.VcF13 && keyCode <= KeyCode.VcF24)
            {
                return (Key)((int)Key.F13 + (code - (ushort)KeyCode.VcF13));
            }

            // Digits
            if (keyCode >= KeyCode.Vc0 && keyCode <= KeyCode.Vc9)
            {
                return (Key)((int)Key.D0 + (code - (ushort)KeyCode.Vc0));
            }

            // Numpad
            if (keyCode >= KeyCode.VcNumPad0 && keyCode <= KeyCode.VcNumPad9)
            {
                return (Key)((int)Key.NumPad0 + (code - (ushort)KeyCode.VcNumPad0));
            }

            // Letters A-Z
            if (keyCode >= KeyCode.VcA && keyCode <= KeyCode.VcZ)
            {
                // For example, VcC sits two after VcA, so it becomes Key.A + 2, which is Key.C.
                return (Key)((int)Key.A + (code - (ushort)KeyCode.VcA));
            }

            // Minus, equals and slash map to Subtract, Add and Divide, the same keys NormalizeKey
            // gives their Oem counterparts, so both input routes look up the same bindings.
            return keyCode switch
            {
                KeyCode.VcUndefined => Key.None,
                KeyCode.VcEscape => Key.Escape,
                KeyCode.VcBackQuote => Key.OemTilde,
                KeyCode.VcMinus => Key.Subtract,
                KeyCode.VcEquals => Key.Add,
                KeyCode.VcBackspace => Key.Back,
                KeyCode.VcTab => Key.Tab,
                KeyCode.VcCapsLock => Key.CapsLock,
                KeyCode.VcOpenBracket => Key.OemOpenBrackets,
                KeyCode.VcBackslash => Key.OemPipe,
                KeyCode.VcCloseBracket => Key.OemCloseBrackets,
                KeyCode.VcSemicolon => Key.OemSemicolon,
                KeyCode.VcQuote => Key.OemQuotes,
                KeyCode.VcEnter => Key.Enter,
                KeyCode.VcComma => Key.OemComma,
                KeyCode.VcPeriod => Key.OemPeriod,
                KeyCode.VcSlash => Key.Divide,
                KeyCode.VcSpace => Key.Space,

                KeyCode.VcPrintScreen => Key.PrintScreen,
                KeyCode.VcScrollLock => Key.Scroll,
                KeyCode.VcPause => Key.Pause,
                KeyCode.VcCancel => Key.Cancel,
                KeyCode.VcHelp => Key.Help,

                KeyCode.VcInsert => Key.Insert,
                KeyCode.VcDelete => Key.Delete,
                KeyCode.VcHome => Key.Home,
                KeyCode.VcEnd => Key.End,
                KeyCode.VcPageUp => Key.PageUp,
                KeyCode.VcPageDown => Key.PageDown,

                KeyCode.VcUp => Key.Up,
                KeyCode.VcLeft => Key.Left,
                KeyCode.VcRight => Key.Right,
                KeyCode.VcDown => Key.Down,

                KeyCode.VcNumLock => Key.NumLock,
                KeyCode.VcNumPadClear => Key.OemClear,
                KeyCode.VcNumPadMultiply => Key.Multiply,
                KeyCode.VcNumPadDivide => Key.Divide,
                KeyCode.VcNumPadSubtract => Key.Subtract,
                KeyCode.VcNumPadAdd => Key.Add,
                KeyCode.VcNumPadEquals => Key.Add,
                KeyCode.VcNumPadEnter => Key.Enter,
                KeyCode.VcNumPadDecimal => Key.Decimal,
                KeyCode.VcNumPadSeparator => Key.Separator,

                KeyCode.VcLeftControl => Key.LeftCtrl,
                KeyCode.VcRightControl => Key.RightCtrl,
                KeyCode.VcRightShift => Key.RightShift,
                KeyCode.VcLeftShift => Key.LeftShift,
                KeyCode.VcLeftAlt => Key.LeftAlt,
                KeyCode.VcRightAlt => Key.RightAlt,
                KeyCode.VcLeftMeta => Key.LWin,
                KeyCode.VcRightMeta => Key.RWin,

                KeyCode.VcSleep => Key.Sleep,
                KeyCode.VcMediaPlay => Key.MediaPlayPause,
                KeyCode.VcMediaStop => Key.MediaStop,
                KeyCode.VcMediaPrevious => Key.MediaPreviousTrack,
                KeyCode.VcMediaNext => Key.MediaNextTrack,
                KeyCode.VcMediaSelect => Key.SelectMedia,
                KeyCode.VcVolumeMute => Key.VolumeMute,
                KeyCode.VcVolumeDown => Key.VolumeDown,
                KeyCode.VcVolumeUp => Key.VolumeUp,
                _ => Key.None,
            };
        }
        /// <summary>
        /// Keyboard events are raised on the hook's pool threads and only queued there; the
        /// consumer task does the work. Cancelling the token ends the wait, and the finally block
        /// then unsubscribes, disposes the hook and releases the token source.
        /// </summary>
        private async Task RunGlobalHookAsync(CancellationToken token)
        {
            // Create async-based global hook
            var poolHook = new TaskPoolGlobalHook(2, GlobalHookType.Keyboard, null, runAsyncOnBackgroundThread: true);

            try
            {
                // Start in background without blocking
                _ = Task.Run(async () => await ProcessHookEventsAsync(token), token);

                // The consumer is already reading when these handlers attach, so no queued event
                // waits for a reader.
                poolHook.KeyPressed += OnHookKeyPressed;
                poolHook.KeyReleased += OnHookKeyReleased;

                // Wait asynchronously for cancellation
                await poolHook.RunAsync().WaitAsync(token).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures other than cancellation end this run after being logged;
                // StartGlobalHookAsync must be called again to restart the hook.
                ProgramCore.LogManager.Logging(AppNotification.GlobalHookException, ex);
            }
            finally
            {
                poolHook.KeyPressed -= OnHookKeyPressed;
                poolHook.KeyReleased -= OnHookKeyReleased;
                poolHook.Dispose();
                // The field is nulled before disposal, so Dispose and StartGlobalHookAsync see no
                // live token source once this run has ended.
                var cancellation = _hookCancellation;
                _hookCancellation = null;
                cancellation?.Dispose();
            }
        }
        /// <summary>
        /// Single consumer of the channel; events are handled strictly in arrival order, so a press
        /// is always processed before its release.
        /// </summary>
        private async Task ProcessHookEventsAsync(CancellationToken token)
        {
            try
            {
                await foreach (var item in _hookEvents.Reader.ReadAllAsync(token).ConfigureAwait(continueOnCapturedContext: true))
                {
                    switch (item.Type)
                    {
                        case HookType.KeyPressed:
                            OnHookKeyDown(item.Args);
                            break;
                        case HookType.KeyReleased:
                            OnHookKeyUp(item.Args);
                            break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Completing the writer is permanent. After this, TryWrite fails and later hook
                // events are dropped for this instance. A cancelled reader leaves the channel open
                // so a restarted hook can reuse it.
                if (!token.IsCancellationRequested)
                {
                    _ = _hookEvents.Writer.TryComplete();
                }
            }
        }
        /// <summary>
        /// Runs on the consumer task, not the UI thread. The key list is built here under the lock,
        /// and dispatch is posted to the UI thread.
        /// </summary>
        private void OnHookKeyDown(KeyboardHookEventArgs args)
        {
            var key = NormalizeKey(MapKeyCode(args.Data.KeyCode));
            if (key == Key.None)
            {
                return;
            }

            var window = ProgramCore.DockingManager.ActiveWindow;
            // The hook does nothing while the main window, an active tables widget or an active
            // full-screen window has focus.
            if (window == null
                || window.MainWindow.IsActive
                || (MainWindow.TablesWidget != null && MainWindow.TablesWidget.IsActive)
                || ProgramCore.FullScreenWindowActivatedWindow.Any(x => x.IsActive))
            {
                return;
            }

            List<KeyEventArgs> virtualArgsByKeyDown = [];

            using (PressedKeysLock.EnterScope())
            {
                // A key already present, from auto-repeat or added by OnKeyDown, is dropped here.
                if (!PressedKeys.Add(key))
                    return;

                var modifier = CreateKeyModifiers(PressedKeys);

                // Same replay as in OnKeyDown. Otherwise the single key is paired with the
                // modifiers of all keys currently held, so holding Shift and pressing B gives (B,
                // Shift).
                if (IsModifierKey(key) && PressedKeys.Count > 1)
                {
                    virtualArgsByKeyDown.Add(new KeyEventArgs { Key = key, KeyModifiers = modifier });
                    virtualArgsByKeyDown.Add(new KeyEventArgs { Key = key, KeyModifiers = KeyModifiers.None });
                    foreach (var k in PressedKeys)
                    {
                        if (!IsModifierKey(k))
                            virtualArgsByKeyDown.Add(new KeyEventArgs { Key = k, KeyModifiers = modifier });
                    }
                }
                else
                {
                    virtualArgsByKeyDown.Add(new KeyEventArgs { Key = key, KeyModifiers = modifier });
                }
            }

            // The active window is read again at run time, because focus may change between
            // queuing and execution.
            Dispatcher.UIThread.Post(() =>
            {
                var activeWindow = ProgramCore.DockingManager.ActiveWindow;
                if (activeWindow is null)
                    return;

                // Passed as onlyHold, so outside an active MainWindow only hold commands fire;
                // force stays false.
                bool fromGlobalHook = activeWindow.Host is not MainWindow mainWindow || !mainWindow.IsActive;
                foreach (var virtualArgsKeyDown in virtualArgsByKeyDown)
                {
                    ProgramCore.HotKeysManager.Handle(activeWindow.ActiveWindow, virtualArgsKeyDown, false, fromGlobalHook);
                }
            }, DispatcherPriority.Input);
        }
        private void OnHookKeyUp(KeyboardHookEventArgs args)
        {
            var key = NormalizeKey(MapKeyCode(args.Data.KeyCode));
            if (key == Key.None)
            {
                return;
            }

            bool removed;
            using (PressedKeysLock.EnterScope())
            {
                removed = PressedKeys.Remove(key);
            }

            // The release is posted only when the key was actually recorded, so a release whose
            // press was filtered out causes no dispatch.
            if (removed)
            {
                Dispatcher.UIThread.Post(() => ProgramCore.HotKeysManager.KeyWasUp(key), DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// TryWrite on an unbounded channel fails only after the writer is completed; the event is
        /// then dropped.
        /// </summary>
        private void OnHookKeyPressed(object sender, KeyboardHookEventArgs args)
        {
            _ = _hookEvents.Writer.TryWrite(new HookEvent(args, HookType.KeyPressed));
        }
        private void OnHookKeyReleased(object sender, KeyboardHookEventArgs args)
        {
            _ = _hookEvents.Writer.TryWrite(new HookEvent(args, HookType.KeyReleased));
        }
        /// <summary>
        /// Loads stored bindings, or defaults when the table is empty, then the DOM mouse settings,
        /// runs the migrations and builds the display lists. The lists are built last so they
        /// reflect migrated values.
        /// </summary>
        private void LoadFromDB()
        {
            ProgramCore.LogManager.Logging(AppNotification.HotkeysLoadingStarted);
            using (HotkeysDBContext hotkeysDbContext = new(null))
            {
                // IDs are compared ordinally, matching command names exactly; duplicate IDs would
                // make ToDictionary throw.
                var dbHotkeys = hotkeysDbContext.Hotkeys.ToDictionary(x => x.ID, x => x.Data, StringComparer.Ordinal);
                if (dbHotkeys.Count == 0)
                {
                    SetDefaults(null);
                }
                else
                {
                    foreach (HotkeyCommand command in _allCommands)
                    {
                        string name = command.Name;
                        // A stored value is parsed; a command with no row keeps the Value its
                        // instance already had.
                        command.Value = dbHotkeys.TryGetValue(name, out var hotkey) ? HotKey.Parse(hotkey) : command.Value;
                        // Hidden commands are not user-editable: their default always replaces
                        // whatever was loaded.
                        if (command.Group == HotkeyGroup.Hidden)
                        {
                            command.Value = command.DefaultValue;
                        }

                        if (command.Value != null)
                        {
                            if (!_commandsByType.TryGetValue(command.Type, out var commandsByHotKey))
                            {
                                commandsByHotKey = [];
                                _commandsByType.Add(command.Type, commandsByHotKey);
                            }

                            // On a key collision in one type, the command earlier in _allCommands
                            // keeps the lookup entry. The later one keeps its Value but cannot be
                            // dispatched.
                            _ = commandsByHotKey.TryAdd(command.Value, command);
                        }

                        // Add, not TryAdd: the scan creates one instance per class, so a duplicate
                        // here means two commands of the same class.
                        _commandsByClass.Add(command.GetType(), command);
                    }
                }

                // A missing row falls back to CloseOrder, and the same default is passed to
                // FromString for the stored text.
                var domMouseWheelBtnCommandItem = hotkeysDbContext.Find<DBSettingItem>("DomMouseWheelBtnCommand");
                DomMouseWheelBtnCommand = domMouseWheelBtnCommandItem == null
                                            ? MouseWheelBtnCommandType.CloseOrder
                                            : domMouseWheelBtnCommandItem.Data.FromString(MouseWheelBtnCommandType.CloseOrder);

                var domMouseTradeTypeCommandItem = hotkeysDbContext.Find<DBSettingItem>("DomMouseTradeTypeCommand");
                DomMouseTradeTypeCommand = domMouseTradeTypeCommandItem == null
                                            ? MouseTradeType.LimitOrders
                                            : domMouseTradeTypeCommandItem.Data.FromString(MouseTradeType.LimitOrders);
            }
            // Each migration runs only when LastVersion is set, differs from the running version
            // and is below that migration's threshold.
            MigrateHoldingClosePosition();
            MigrateFullScreenWindow();
            MigratePasteTicker();
            MigrateScaleCommands();
            MigrateChartCommands();
            MigrateDomFullScreenWindow();

            foreach (var group in _allCommands.GroupBy(x => x.Type))
            {
                _orderedCommandsByType[group.Key] = [.. group.OrderBy(x => x.VisualOrder)];
            }

            ProgramCore.LogManager.Logging(AppNotification.HotkeysLoadingCompleted);
        }
        /// <summary>
        /// Gives the full-screen chart command its default key unless the user already bound one.
        /// </summary>
        private void MigrateFullScreenWindow()
        {
            if (GeneralConfig.LastVersion != null 
                && !GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal)
                && IsVersionLower(GeneralConfig.LastVersion, 5, 3, 9))
            {
                // When the scan produced no instance, a fresh one is created and registered in the
                // maps, but it is not added to _allCommands.
                var newHotkey = _allCommands.Find(x => x is ChartCommands.ShowFullScreenWindowCommand) ?? new ChartCommands.ShowFullScreenWindowCommand();
                if (newHotkey.Value != null)
                {
                    return;
                }

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);
            }
        }
        /// <summary>
        /// Unlike the full-screen migration, this overwrites any existing binding with the default.
        /// </summary>
        private void MigrateHoldingClosePosition()
        {
            if (GeneralConfig.LastVersion != null 
                && !GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal)
                && IsVersionLower(GeneralConfig.LastVersion, 5, 1, 0))
            {
                var newHotkey = _allCommands.Find(x => x is HoldingClosePositionCommand) ?? new HoldingClosePositionCommand();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);
            }
        }
        private void MigratePasteTicker()
        {
            if (GeneralConfig.LastVersion != null 
                && !GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal)
                && IsVersionLower(GeneralConfig.LastVersion, 5, 4, 0))
            {
                var newHotkey = _allCommands.Find(x => x is PasteTickerFromClipboardCommand) ?? new PasteTickerFromClipboardCommand();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);
            }
        }
        /// <summary>
        /// Applies the defaults for all five scale commands in one upgrade step, overwriting
        /// existing keys.
        /// </summary>
        private void MigrateScaleCommands()
        {
            if (GeneralConfig.LastVersion != null
                && !GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal)
                && IsVersionLower(GeneralConfig.LastVersion, 5, 12, 0))
            {
                var newHotkey = _allCommands.Find(x => x is SetScale1Command) ?? new SetScale1Command();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);

                newHotkey = _allCommands.Find(x => x is SetScale2Command) ?? new SetScale2Command();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);

                newHotkey = _allCommands.Find(x => x is SetScale3Command) ?? new SetScale3Command();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);

                newHotkey = _allCommands.Find(x => x is SetScale4Command) ?? new SetScale4Command();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);

                newHotkey = _allCommands.Find(x => x is SetScale5Command) ?? new SetScale5Command();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);
            }
        }
        private void MigrateDomFullScreenWindow()
        {
            if (GeneralConfig.LastVersion != null 
                && !GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal)
                && IsVersionLower(GeneralConfig.LastVersion, 6, 3, 0))
            {
                var newHotkey = _allCommands.Find(x => x is ShowDOMFullScreenWindowCommand) ?? new ShowDOMFullScreenWindowCommand();

                SetCommandHotkey(newHotkey, newHotkey.DefaultValue);
            }
        }
        /// <summary>
        /// Copies each old chart command's key to its VChart counterpart. When the old command is
        /// unbound the counterpart becomes unbound too; when both share a type, the counterpart
        /// takes over the key in the lookup.
        /// </summary>
        private void MigrateChartCommands()
        {
            if (GeneralConfig.LastVersion != null 
                && !GeneralConfig.LastVersion.Equals(ProgramCore.Version, StringComparison.Ordinal)
                && IsVersionLower(GeneralConfig.LastVersion, 7, 0, 0))
            {
                var chartInstrumentNewHotkey = _allCommands.Find(x => x is ChartCommands.ChooseChartInstrumentCommand) ?? new ChartCommands.ChooseChartInstrumentCommand();
                var chartInstrumentDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.ChooseChartInstrumentCommand) ?? new VChartCommands.ChooseChartInstrumentCommand();
                SetCommandHotkey(chartInstrumentDefaultVChartHotkey, chartInstrumentNewHotkey.Value);

                var increaseTFNewHotkey = _allCommands.Find(x => x is ChartCommands.IncreaseTimeframeCommand) ?? new ChartCommands.IncreaseTimeframeCommand();
                var increaseTFDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.IncreaseTimeframeCommand) ?? new VChartCommands.IncreaseTimeframeCommand();
                SetCommandHotkey(increaseTFDefaultVChartHotkey, increaseTFNewHotkey.Value);

                var decreaseTFNewHotkey = _allCommands.Find(x => x is ChartCommands.DecreaseTimeframeCommand) ?? new ChartCommands.DecreaseTimeframeCommand();
                var decreaseTFDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.DecreaseTimeframeCommand) ?? new VChartCommands.DecreaseTimeframeCommand();
                SetCommandHotkey(decreaseTFDefaultVChartHotkey, decreaseTFNewHotkey.Value);

                var showTradesNewHotkey = _allCommands.Find(x => x is ChartCommands.ShowTradesCommand) ?? new ChartCommands.ShowTradesCommand();
                var showTradesDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.ShowTradesCommand) ?? new VChartCommands.ShowTradesCommand();
                SetCommandHotkey(showTradesDefaultVChartHotkey, showTradesNewHotkey.Value);

                var showFSNewHotkey = _allCommands.Find(x => x is ChartCommands.ShowFullScreenWindowCommand) ?? new ChartCommands.ShowFullScreenWindowCommand();
                var showFSDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.ShowFullScreenWindowCommand) ?? new VChartCommands.ShowFullScreenWindowCommand();
                SetCommandHotkey(showFSDefaultVChartHotkey, showFSNewHotkey.Value);

                var cloneNewHotkey = _allCommands.Find(x => x is ChartCommands.CloneChartCommand) ?? new ChartCommands.CloneChartCommand();
                var cloneDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.CloneVChartCommand) ?? new VChartCommands.CloneVChartCommand();
                SetCommandHotkey(cloneDefaultVChartHotkey, cloneNewHotkey.Value);

                var removeAllDrawingsNewHotkey = _allCommands.Find(x => x is ChartCommands.RemoveAllDrawingsCommand) ?? new ChartCommands.RemoveAllDrawingsCommand();
                var removeAllDrawingsDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.RemoveAllDrawingsCommand) ?? new VChartCommands.RemoveAllDrawingsCommand();
                SetCommandHotkey(removeAllDrawingsDefaultVChartHotkey, removeAllDrawingsNewHotkey.Value);

                var removeAllSLevelsNewHotkey = _allCommands.Find(x => x is ChartCommands.RemoveAllSignalLevelsCommand) ?? new ChartCommands.RemoveAllSignalLevelsCommand();
                var removeAllSLevelsDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.RemoveAllSignalLevelsCommand) ?? new VChartCommands.RemoveAllSignalLevelsCommand();
                SetCommandHotkey(removeAllSLevelsDefaultVChartHotkey, removeAllSLevelsNewHotkey.Value);

                var drawSLevelNewHotkey = _allCommands.Find(x => x is ChartCommands.DrawSignalLevelCommand) ?? new ChartCommands.DrawSignalLevelCommand();
                var drawSLevelDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.DrawSignalLevelCommand) ?? new VChartCommands.DrawSignalLevelCommand();
                SetCommandHotkey(drawSLevelDefaultVChartHotkey, drawSLevelNewHotkey.Value);

                var drawRayNewHotkey = _allCommands.Find(x => x is ChartCommands.DrawHorisontalRayCommand) ?? new ChartCommands.DrawHorisontalRayCommand();
                var drawRayDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.DrawHorisontalRayCommand) ?? new VChartCommands.DrawHorisontalRayCommand();
                SetCommandHotkey(drawRayDefaultVChartHotkey, drawRayNewHotkey.Value);

                var drawHorLineNewHotkey = _allCommands.Find(x => x is ChartCommands.DrawHorizontalLineCommand) ?? new ChartCommands.DrawHorizontalLineCommand();
                var drawHorLineDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.DrawHorizontalLineCommand) ?? new VChartCommands.DrawHorizontalLineCommand();
                SetCommandHotkey(drawHorLineDefaultVChartHotkey, drawHorLineNewHotkey.Value);

                var drawTrendLineNewHotkey = _allCommands.Find(x => x is ChartCommands.DrawTrendLineCommand) ?? new ChartCommands.DrawTrendLineCommand();
                var drawTrendLineDefaultVChartHotkey = _allCommands.Find(x => x is VChartCommands.DrawTrendLineCommand) ?? new VChartCommands.DrawTrendLineCommand();
                SetCommandHotkey(drawTrendLineDefaultVChartHotkey, drawTrendLineNewHotkey.Value);
            }
        }
        /// <summary>
        /// Binds without the conflict checks of SetKey: the command's previous keys are removed,
        /// and a command already holding the new key in this type is displaced from the lookup,
        /// though its own Value is left set. A null value just unbinds.
        /// </summary>
        private void SetCommandHotkey(HotkeyCommand command, HotKey value1)
        {
            RemoveInvalidCommand(command);
            command.Value = value1;
            if (command.Value != null)
            {
                if (!_commandsByType.TryGetValue(command.Type, out var commands))
                {
                    commands = [];
                    _commandsByType.Add(command.Type, commands);
                }

                if (!commands.TryAdd(command.Value, command))
                {
                    commands[command.Value] = command;
                }
            }

            // The class map is updated even for a null value, which is how Clear restores it after
            // emptying.
            var commandType = command.GetType();
            if (!_commandsByClass.TryAdd(commandType, command))
            {
                _commandsByClass[commandType] = command;
            }
        }
        /// <summary>
        /// Removes every key pointing at this command, in all types.
        /// </summary>
        private void RemoveInvalidCommand(HotkeyCommand command)
        {
            foreach (var hotkey in _commandsByType.Values)
            {
                // Keys are copied with ToArray first, because the dictionary cannot be changed
                // while it is being enumerated.
                foreach (var item in hotkey.Where(item => item.Value == command)
                                           .Select(item => item.Key)
                                           .ToArray())
                {
                    hotkey.Remove(item);
                }
            }
        }
        /// <summary>
        /// Lets a trade key still work while the modifiers of a holding close-position binding are
        /// down. For example, with HoldingClosePosition bound to Shift alone and BuyByLimit bound
        /// to B, Shift+B resolves to B and buys, even if Shift+B has its own binding.
        /// </summary>
        private static HotKey ResolveHoldingHotKey(Dictionary<HotKey, HotkeyCommand> commands, HotKey hotkey, KeyEventArgs args)
        {
            if (hotkey.Modifiers == KeyModifiers.None)
                return hotkey;

            if (commands.TryGetValue(new HotKey(Key.None, hotkey.Modifiers), out HotkeyCommand commandClosePositionCommand) && commandClosePositionCommand is HoldingClosePositionCommand)
            {
                var hasCommandForKey = commands.TryGetValue(new HotKey(args.Key, KeyModifiers.None), out HotkeyCommand commandOfKey)
                                        && commandOfKey is BuyByLimitCommand or SellByLimitCommand or BuyByMarketCommand or SellByMarketCommand;

                if (hasCommandForKey)
                {
                    return new HotKey(args.Key, KeyModifiers.None);
                }
            }

            return hotkey;
        }
        /// <summary>
        /// Packs each version into one number with three decimal digits per part. For example,
        /// 5.3.8 gives 5003008, below 5003009 for 5.3.9, so it is lower. A string with fewer than
        /// three parts or a non-numeric part counts as lower; a fourth part is ignored.
        /// </summary>
        private static bool IsVersionLower(string version, long major, long minor, long build)
        {
            var parts = version.Split('.');
            if (parts.Length < 3)
                return true;

            if (!long.TryParse(parts[0], CultureInfo.InvariantCulture, out long f1) ||
                !long.TryParse(parts[1], CultureInfo.InvariantCulture, out long f2) ||
                !long.TryParse(parts[2], CultureInfo.InvariantCulture, out long f3))
                return true;

            var valueA = (f1 * 1000L + f2) * 1000L + f3;
            var valueB = (major * 1000L + minor) * 1000L + build;

            return valueA < valueB;
        }
        /// <summary>
        /// Checks run in order: type bindings, window blocking, key lookup and DOM global filter,
        /// window compatibility, focus gate, hold filters, then execution. Any failed check returns
        /// false so the caller can try the next hotkey type.
        /// </summary>
        private bool Handle(HotkeyType hotkeyType, IWindow window, KeyEventArgs args, bool isKeyUp, bool onlyHold, bool force, bool onlyGlobal)
        {
            if (!_commandsByType.TryGetValue(hotkeyType, out var value))
            {
                return false;
            }

            // A window view model that reports IsHotkeysBlocked swallows nothing; it simply makes
            // this type's lookup fail.
            if (window is IWindowViewModel win && win.IsHotkeysBlocked)
            {
                return false;
            }

            HotKey key = HotKey.CreateFrom(args);

            // Modifier combinations may be rewritten to a bare trade key before lookup; see
            // ResolveHoldingHotKey.
            key = ResolveHoldingHotKey(value, key, args);


            if (!value.TryGetValue(key, out var command))
            {
                return false;
            }

            // Set only for the DOM fallback pass, which lets global DOM commands fire from other
            // windows.
            if (onlyGlobal && !command.IsGlobal)
                return false;

            var activeWindow = ProgramCore.DockingManager.ActiveWindow;

            // A command that cannot handle the given window may still run against the active
            // docking window if that window's class is accepted. The command then receives that
            // window instead.
            if (!command.CanHandle(window.GetType()) && !command.IsGlobal)
            {
                if (activeWindow == null || !command.CanHandle(activeWindow.GetType()))
                {
                    return false;
                }

                window = activeWindow;
            }

            bool hasActiveFullScreen = ProgramCore.FullScreenWindowActivatedWindow.Any(x => x.IsActive);

            // A hold command, or any active full-screen window, bypasses this gate. Otherwise an
            // active docking window is required, and unless forced its main window must be active;
            // the hook path never forces.
            if ((activeWindow == null || (!force && activeWindow.MainWindow.IsActive is false))
                && (command.IsHold is false && hasActiveFullScreen is false))
            {
                return false;
            }

            if (!command.IsHold && onlyHold)
            {
                return false;
            }

            // Key-up events only matter to hold commands, which act on both press and release.
            if (isKeyUp && !command.IsHold)
            {
                return false;
            }

            if (command.Command is null)
            {
                return false;
            }

            // Recording the window here lets KeyWasUp send the release to the same window even if
            // focus moves in between.
            if (command.IsHold && !isKeyUp)
            {
                _heldCommands[command] = window;
            }

            command.Command.Execute(new HotkeyCommandArgs(window, isKeyUp));

            // Every execution is logged except the command named CenteringAllCommand.
            if (!string.Equals(command.Name, "CenteringAllCommand", StringComparison.Ordinal))
            {
                ProgramCore.LogManager.Logging(AppNotification.HotkeysCommandExecuted, new object[] { command.Name, key });
            }

            return true;
        }

        /// <summary>
        /// Tags queued hook events so the consumer calls the press or release path.
        /// </summary>
        private enum HookType
        {
            KeyPressed,
            KeyReleased,
        }

        /// <summary>
        /// Channel item pairing the raw hook arguments with their event kind.
        /// </summary>
        private readonly struct HookEvent(KeyboardHookEventArgs args, HookType type)
        {
            private readonly KeyboardHookEventArgs _args = args;
            private readonly HookType _type = type;

            public KeyboardHookEventArgs Args { get => _args; init => _args = value; }
            public HookType Type { get => _type; init => _type = value; }
        }

        /// <summary>
        /// Builds the lookup tables once, before any instance exists. ConvertKeyCode is static and
        /// uses none of these tables, so calling it here is safe.
        /// </summary>
        static HotKeysManager()
        {
            KeyModifiersByKey = new KeyModifiers[Enum.GetValues<Key>().Length];
            // Sized by the largest key code rather than the number of codes, so every defined code
            // has a slot; slots with no conversion stay Key.None.
            KeyCodeMap = new Key[(ushort)Enum.GetValues<KeyCode>().Max() + 1];
            for (int i = 0; i < KeyCodeMap.Length; i++)
                KeyCodeMap[i] = Key.None;
            foreach (var code in Enum.GetValues<KeyCode>())
                KeyCodeMap[(ushort)code] = ConvertKeyCode(code);
            NormalizedKeys = new Key[Enum.GetValues<Key>().Length];
            var allKeys = Enum.GetValues<Key>().Cast<Key>().ToArray();
            // Sized by the largest Key value plus one, so every defined key indexes inside the
            // table.
            NormalizedKeys = new Key[(int)allKeys.Max() + 1];
            foreach (var key in allKeys)
                NormalizedKeys[(int)key] = key;
            // These aliases make the main-keyboard minus, plus and slash trigger the same bindings
            // as their numpad keys.
            NormalizedKeys[(int)Key.OemMinus] = Key.Subtract;
            NormalizedKeys[(int)Key.OemPlus] = Key.Add;
            NormalizedKeys[(int)Key.OemQuestion] = Key.Divide;

            // Every key starts with no modifier flag; only the six Shift, Alt and Ctrl keys get
            // one below.
            Array.Fill(KeyModifiersByKey, KeyModifiers.None);

            KeyModifiersByKey[(int)Key.LeftShift] = KeyModifiersByKey[(int)Key.RightShift] = KeyModifiers.Shift;
            KeyModifiersByKey[(int)Key.LeftAlt] = KeyModifiersByKey[(int)Key.RightAlt] = KeyModifiers.Alt;
            KeyModifiersByKey[(int)Key.LeftCtrl] = KeyModifiersByKey[(int)Key.RightCtrl] = KeyModifiers.Control;
        }
    }
}
