/*
 * Keeps a per-symbol list of chart drawings behind a lock and raises change, add and remove
 * events. Signal-type levels are also reported to price-level listeners over the message bus. Add,
 * Remove, Clear and the RemoveByID overloads post their work to the UI thread, so their effects
 * appear only after that thread runs them. Incoming ticks are checked against pending signal
 * levels: a crossed level is marked activated and alerted, and the trades subscription is dropped
 * once no pending level remains. The constructor ties every change, add and remove event to a save
 * of the owner's drawings, and SaveToDB and LoadFromDB move the list to and from the exchange
 * database.
 */
using System.Collections;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Color = Avalonia.Media.Color;

namespace TradeApp.Windows.Chart.Drawings;

internal sealed class ChartDrawingsStorage : IEnumerable<DrawingObject>, IDBData
{
	private readonly Symbol _owner;

	/// <summary>
	/// Guards _drawings. Methods that scan the list without holding the lock, such as
	/// ApplyNewTickAsync and SaveToDB, first take a copy under it.
	/// </summary>
	private readonly Lock _sync;

	private readonly List<DrawingObject> _drawings;

	/// <summary>
	/// Price of the previous processed tick. With the current price it bounds the range a level
	/// must fall in to count as crossed; zero means no baseline yet.
	/// </summary>
	private long _lastPrice;

	private bool _isAnimated;

	/// <summary>
	/// Records whether this storage has asked the owner for a trades subscription, so Subscribe and
	/// Unsubscribe each send at most once per state change.
	/// </summary>
	private bool _isSubscribed;

	private EventHandler<DrawingObjectsChangedEventArgs> _drawingObjectChanged;

	private EventHandler<DrawingObjectsAddedEventArgs> _drawingObjectAdded;

	private EventHandler<DrawingObjectsRemovedEventArgs> _drawingObjectsRemoved;

	private EventHandler _animateResetRaised;

	/// <summary>
	/// Subscribers are combined with a compare-exchange loop. If another thread swapped the
	/// delegate between the read and the exchange, the loop retries with the newer value, so no
	/// concurrent add or remove is lost. The other three events use the same pattern.
	/// </summary>
	public event EventHandler<DrawingObjectsChangedEventArgs> OnDrawingObjectChanged
	{
		add
		{
			EventHandler<DrawingObjectsChangedEventArgs> eventHandler = _drawingObjectChanged;
			EventHandler<DrawingObjectsChangedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<DrawingObjectsChangedEventArgs> value2 = (EventHandler<DrawingObjectsChangedEventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _drawingObjectChanged, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<DrawingObjectsChangedEventArgs> eventHandler = _drawingObjectChanged;
			EventHandler<DrawingObjectsChangedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<DrawingObjectsChangedEventArgs> value2 = (EventHandler<DrawingObjectsChangedEventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _drawingObjectChanged, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
	}

	public event EventHandler<DrawingObjectsAddedEventArgs> OnDrawingObjectAdded
	{
		add
		{
			EventHandler<DrawingObjectsAddedEventArgs> eventHandler = _drawingObjectAdded;
			EventHandler<DrawingObjectsAddedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<DrawingObjectsAddedEventArgs> value2 = (EventHandler<DrawingObjectsAddedEventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _drawingObjectAdded, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<DrawingObjectsAddedEventArgs> eventHandler = _drawingObjectAdded;
			EventHandler<DrawingObjectsAddedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<DrawingObjectsAddedEventArgs> value2 = (EventHandler<DrawingObjectsAddedEventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _drawingObjectAdded, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
	}

	public event EventHandler<DrawingObjectsRemovedEventArgs> OnDrawingObjectsRemoved
	{
		add
		{
			EventHandler<DrawingObjectsRemovedEventArgs> eventHandler = _drawingObjectsRemoved;
			EventHandler<DrawingObjectsRemovedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<DrawingObjectsRemovedEventArgs> value2 = (EventHandler<DrawingObjectsRemovedEventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _drawingObjectsRemoved, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<DrawingObjectsRemovedEventArgs> eventHandler = _drawingObjectsRemoved;
			EventHandler<DrawingObjectsRemovedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<DrawingObjectsRemovedEventArgs> value2 = (EventHandler<DrawingObjectsRemovedEventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _drawingObjectsRemoved, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
	}

	public event EventHandler OnAnimateResetRaised
	{
		add
		{
			EventHandler eventHandler = _animateResetRaised;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _animateResetRaised, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler eventHandler = _animateResetRaised;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _animateResetRaised, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
	}

	internal bool IsAnimated
	{
		get
		{
			return _isAnimated;
		}
		// The reset event fires only on a change from true to false; assigning the current value
		// again does nothing.
		set
		{
			if (_isAnimated == value)
			{
				return;
			}
			_isAnimated = value;
			if (!_isAnimated)
			{
				_animateResetRaised?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Returns the first drawing whose decimal price equals the key exactly, or null when none
	/// matches; the next indexer does the same on the long-encoded price.
	/// </summary>
	public DrawingObject this[decimal price]
	{
		get
		{
			lock (_sync)
			{
				return _drawings.Find((DrawingObject x) => x.Price == price);
			}
		}
	}

	public DrawingObject this[long priceLong]
	{
		get
		{
			lock (_sync)
			{
				return _drawings.Find((DrawingObject x) => x.PriceLong == priceLong);
			}
		}
	}

	/// <summary>
	/// The persistence handlers are attached first, so they run before any handler added later.
	/// Each added, changed or removed drawing therefore triggers a save of the owner's drawings.
	/// </summary>
	public ChartDrawingsStorage(Symbol owner)
	{
		_sync = new Lock();
		_owner = owner;
		_drawings = [];
		OnDrawingObjectChanged += delegate
		{
			ExchangeStorage.SaveDrawingsToDB(_owner);
		};
		OnDrawingObjectAdded += delegate
		{
			ExchangeStorage.SaveDrawingsToDB(_owner);
		};
		OnDrawingObjectsRemoved += delegate
		{
			ExchangeStorage.SaveDrawingsToDB(_owner);
		};
	}

	/// <summary>
	/// The first tick only records its price, because a crossing needs two prices. A zero price
	/// also resets the baseline, so the tick after it seeds again instead of being checked.
	/// </summary>
	public Task ApplyNewTickAsync(Tick tick)
	{
		long price = tick.Price;
		if (_lastPrice == 0L || price == 0L)
		{
			_lastPrice = price;
			return Task.CompletedTask;
		}
		DrawingObject[] array;
		lock (_sync)
		{
			// Works on a copy, so the events and bus messages below are raised without holding the
			// lock.
			array = _drawings.ToArray();
		}
		DrawingObject drawingObject = null;
		bool flag = false;
		DrawingObject[] array2 = array;
		foreach (DrawingObject drawingObject2 in array2)
		{
			// Skips drawings that are not signal levels, as well as signal levels that
			// TradingViewSignalLevels tracks.
			if (drawingObject2.Type != PriceLevelType.Signal || TradingViewSignalLevels.Find(_owner, drawingObject2.ID) != null)
			{
				continue;
			}
			// Both bounds are inclusive. Example: with a level at 100, a last price of 95 and a
			// new price of 105, crossedUp is set because 95 <= 100 <= 105. Going from 105 to 95
			// sets crossedDown instead, and a tick landing exactly on 100 also counts.
			bool crossedDown = drawingObject2.PriceLong >= price && drawingObject2.PriceLong <= _lastPrice;
			bool crossedUp = drawingObject2.PriceLong <= price && drawingObject2.PriceLong >= _lastPrice;
			// An activated level is not alerted again until Add re-arms it with a non-activated
			// copy.
			if (!(crossedUp || crossedDown) || drawingObject2.IsActivated)
			{
				continue;
			}
			// Activation stamps the time and raises the change event, which also saves the
			// drawings. It then sends an Alerted message to price-level listeners.
			drawingObject2.Timestamp = DateTime.Now;
			drawingObject2.IsActivated = true;
			this._drawingObjectChanged?.Invoke(this, new DrawingObjectsChangedEventArgs(drawingObject2, drawingObject2));
			TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Alerted, _owner, drawingObject2));
			// When several levels cross on one tick, each is alerted on the bus, but only the last
			// one gets the notification below.
			drawingObject = drawingObject2;
			// flag notes that no pending signal level remains after this activation, so the trades
			// subscription can be dropped once the loop ends.
			if (!flag && !HasPendingSignalLevels())
			{
				flag = true;
			}
		}
		if (drawingObject != null)
		{
			TradeApp.Core.ProgramCore.NotificationProvider.TriggerChartSignalLevelNotification(drawingObject, _owner);
		}
		if (flag)
		{
			Unsubscribe();
		}
		// The baseline advances on every checked tick, so the next check uses this price as one
		// bound.
		_lastPrice = price;
		return Task.CompletedTask;
	}

	/// <summary>
	/// A pending level is a signal level that is not yet activated and not tracked by
	/// TradingViewSignalLevels. Subscribe and the removal paths use this to decide whether trades
	/// are still needed.
	/// </summary>
	private bool HasPendingSignalLevels()
	{
		lock (_sync)
		{
			return _drawings.Exists((DrawingObject a) => a.Type == PriceLevelType.Signal && !a.IsActivated && TradingViewSignalLevels.Find(_owner, a.ID) == null);
		}
	}

	/// <summary>
	/// Returns an enumerator over a copy taken under the lock, so callers iterate a fixed snapshot
	/// that later edits do not affect.
	/// </summary>
	public IEnumerator<DrawingObject> GetEnumerator()
	{
		lock (_sync)
		{
			return _drawings.ToList().GetEnumerator();
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// Runs on the UI thread, so the drawing is not yet in the list when this returns, and drawings
	/// without points are ignored. A new ID is added and announced, and an existing ID with
	/// different content is updated in place. A similar but activated signal level that receives a
	/// non-activated copy is re-armed and sent to listeners again; any other similar drawing
	/// changes nothing.
	/// </summary>
	public void Add(DrawingObject newDrawing, object source = null)
	{
		Dispatcher.UIThread.Post(delegate
		{
			lock (_sync)
			{
				if (newDrawing.Points.Count == 0)
				{
					return;
				}
				if (newDrawing.Type == PriceLevelType.Signal)
				{
					newDrawing.Timestamp = DateTime.Now;
				}
				if (newDrawing.IsLevel)
				{
					for (int num = _drawings.Count - 1; num >= 0; num--)
					{
						DrawingObject drawingObject2 = _drawings[num];
						// Only a level at the same price is compared. If a
						// match has the same style, the whole add is skipped.
						if (!drawingObject2.IsLevel || drawingObject2.PriceLong != newDrawing.PriceLong)
						{
							continue;
						}
						if (drawingObject2.Color == newDrawing.Color && drawingObject2.DashStyle == newDrawing.DashStyle && drawingObject2.Thick == newDrawing.Thick)
						{
							return;
						}
						// An entry whose ID matches the new drawing, but which is not the first
						// list entry with that ID, is a duplicate and is removed. This leaves one
						// entry per ID for the lookup below. Remove posts its own work, so that
						// removal happens later.
						if (drawingObject2.ID.Equals(newDrawing.ID) && !ReferenceEquals(drawingObject2, _drawings.Find((DrawingObject x) => x.ID == newDrawing.ID)))
						{
							Remove(drawingObject2, source);
						}
					}
				}
				DrawingObject drawingObject = _drawings.Find((DrawingObject x) => x.ID == newDrawing.ID);
				if (drawingObject == null)
				{
					_drawings.Add(newDrawing);
					this._drawingObjectAdded?.Invoke(this, new DrawingObjectsAddedEventArgs(newDrawing)
					{
						Source = source
					});
					if (newDrawing.Type == PriceLevelType.Signal)
					{
						TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Add, _owner, newDrawing));
					}
				}
				else if (!drawingObject.Similar(newDrawing))
				{
					Update(drawingObject, newDrawing, source);
				}
				else if (drawingObject.Type == PriceLevelType.Signal && drawingObject.IsActivated && !newDrawing.IsActivated)
				{
					Update(drawingObject, newDrawing, source);
					TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Add, _owner, newDrawing));
				}
				// Every signal add that gets this far asks for the trades subscription. Subscribe
				// returns early if it is already subscribed, if nothing is pending or if the
				// exchange is not connected.
				if (newDrawing.Type == PriceLevelType.Signal)
				{
					Subscribe();
				}
			}
		});
	}

	/// <summary>
	/// Presence is checked by ID. The pending state is read before removal, so the subscription can
	/// be dropped when this removal takes away the last pending signal level or empties the list.
	/// Exceptions inside the posted work, including those from event handlers, are logged instead
	/// of propagated.
	/// </summary>
	public void Remove(DrawingObject drawingsToRemove, object source = null)
	{
		if (drawingsToRemove == null)
		{
			return;
		}
		Dispatcher.UIThread.Post(delegate
		{
			lock (_sync)
			{
				try
				{
					bool flag = false;
					bool flag2 = HasPendingSignalLevels();
					foreach (DrawingObject item in _drawings)
					{
						if (item.ID.Equals(drawingsToRemove.ID))
						{
							flag = true;
							break;
						}
					}
					if (!flag)
					{
						return;
					}
					_drawings.Remove(drawingsToRemove);
					this._drawingObjectsRemoved?.Invoke(this, new DrawingObjectsRemovedEventArgs(drawingsToRemove)
					{
						Source = source
					});
					// Listeners hear only about signal levels that TradingViewSignalLevels does
					// not track.
					if (drawingsToRemove.Type == PriceLevelType.Signal && TradingViewSignalLevels.Find(_owner, drawingsToRemove.ID) == null)
					{
						TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _owner, drawingsToRemove));
					}
					if (flag2 && !HasPendingSignalLevels() || _drawings.Count == 0)
					{
						Unsubscribe();
					}
				}
				catch (Exception exception)
				{
					TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
				}
			}
		});
	}

	/// <summary>
	/// Removes everything at once and raises a single removed event carrying all drawings, then
	/// sends one Remove message listing every signal level. The subscription is dropped only when
	/// pending levels existed and the exchange is connected; otherwise _isSubscribed keeps its
	/// value.
	/// </summary>
	public void Clear()
	{
		Dispatcher.UIThread.Post(delegate
		{
			lock (_sync)
			{
				HashSet<DrawingObject> hashSet = [];
				bool flag = HasPendingSignalLevels();
				foreach (DrawingObject item in _drawings)
				{
					hashSet.Add(item);
				}
				_drawings.Clear();
				this._drawingObjectsRemoved?.Invoke(this, new DrawingObjectsRemovedEventArgs(hashSet));
				DrawingObject[] array = hashSet.Where((DrawingObject x) => x.Type == PriceLevelType.Signal).ToArray();
				if (array.Length != 0)
				{
					TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _owner, array));
				}
				if (flag && _owner.Owner.ShortStatus == ExchangeStatus.Connected)
				{
					Unsubscribe();
				}
			}
		});
	}

	/// <summary>
	/// Removes every drawing whose ID text equals id under ordinal comparison, walking backwards so
	/// RemoveAt does not shift indices not yet visited. Each match raises its own removed event
	/// without a source, and signal levels are reported to listeners one by one.
	/// </summary>
	public void RemoveByID(string id)
	{
		Dispatcher.UIThread.Post(delegate
		{
			lock (_sync)
			{
				bool flag = HasPendingSignalLevels();
				for (int num = _drawings.Count - 1; num >= 0; num--)
				{
					if (_drawings[num].ID.ToString().Equals(id, StringComparison.Ordinal))
					{
						DrawingObject drawingObject = _drawings[num];
						_drawings.RemoveAt(num);
						this._drawingObjectsRemoved?.Invoke(this, new DrawingObjectsRemovedEventArgs(drawingObject));
						if (drawingObject.Type == PriceLevelType.Signal)
						{
							TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _owner, drawingObject));
						}
					}
				}
				if (flag && !HasPendingSignalLevels() && _owner.Owner.ShortStatus == ExchangeStatus.Connected)
				{
					Unsubscribe();
				}
			}
		});
	}

	/// <summary>
	/// Works like the string overload, but compares Guid values directly and passes source on to
	/// each removed event.
	/// </summary>
	public void RemoveByID(Guid id, object source = null)
	{
		Dispatcher.UIThread.Post(delegate
		{
			lock (_sync)
			{
				bool flag = HasPendingSignalLevels();
				for (int num = _drawings.Count - 1; num >= 0; num--)
				{
					if (_drawings[num].ID.Equals(id))
					{
						DrawingObject drawingObject = _drawings[num];
						_drawings.RemoveAt(num);
						this._drawingObjectsRemoved?.Invoke(this, new DrawingObjectsRemovedEventArgs(drawingObject)
						{
							Source = source
						});
						if (drawingObject.Type == PriceLevelType.Signal)
						{
							TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _owner, drawingObject));
						}
					}
				}
				// Trades are dropped only if this call took away the last pending signal level
				// while the exchange is connected.
				if (flag && !HasPendingSignalLevels() && _owner.Owner.ShortStatus == ExchangeStatus.Connected)
				{
					Unsubscribe();
				}
			}
		});
	}

	/// <summary>
	/// ExecuteDelete removes the owner's rows from the database immediately, while the rows added
	/// below are only tracked by the context until the caller saves it. Rows are keyed by the
	/// owner's hash code, so LoadFromDB finds them only if that code is the same at load time.
	/// </summary>
	public void SaveToDB(DbContext context)
	{
		if (context is not ExchangeDBContext exchangeDBContext)
		{
			return;
		}
		HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
		exchangeDBContext.ChartDrawingObjects.Where((DBDrawingObject x) => x.OwnerID == _owner.GetHashCode()).ExecuteDelete();
		List<DrawingObject> list;
		lock (_sync)
		{
			list = _drawings.ToList();
		}
		foreach (DrawingObject item in list)
		{
			// Levels tracked by TradingViewSignalLevels and legacy chart projections are not
			// written here.
			if (TradingViewSignalLevels.Find(_owner, item.ID) != null || TradingViewSignalLevels.IsLegacyChartProjection(_owner, item))
			{
				continue;
			}
			string id = item.ID.ToString();
			// hashSet keeps one row per ID within this pass. The Any query skips an ID that still
			// has a row after the delete, which can only be one stored under a different owner
			// code.
			if (!hashSet.Contains(id))
			{
				hashSet.Add(id);
				if (!exchangeDBContext.ChartDrawingObjects.Any((DBDrawingObject x) => x.ID == id))
				{
					exchangeDBContext.ChartDrawingObjects.Add(new DBDrawingObject(_owner.GetHashCode(), item));
				}
			}
		}
	}

	/// <summary>
	/// Loads only into an empty storage; if any drawing is present, the database is not read. Rows
	/// without points, levels tracked by TradingViewSignalLevels and legacy projections are
	/// skipped. No add events are raised, so loading does not trigger a save. Signal levels are
	/// announced with IsLoading set, and the subscription is requested afterwards.
	/// </summary>
	public void LoadFromDB(DbContext context)
	{
		if (context is not ExchangeDBContext exchangeDBContext || _drawings.Count > 0)
		{
			return;
		}
		List<DBDrawingObject> list = exchangeDBContext.ChartDrawingObjects.Where((DBDrawingObject x) => x.OwnerID == _owner.GetHashCode()).ToList();
		lock (_sync)
		{
			_drawings.Clear();
			foreach (DBDrawingObject item in list)
			{
				DrawingObject source = item.GetSource();
				if (source.Points.Count != 0 && TradingViewSignalLevels.Find(_owner, source.ID) == null && !TradingViewSignalLevels.IsLegacyChartProjection(_owner, source))
				{
					_drawings.Add(source);
					if (source.Type == PriceLevelType.Signal)
					{
						TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Add, _owner, source)
						{
							IsLoading = true
						});
					}
				}
			}
		}
		Subscribe();
	}

	/// <summary>
	/// The price comes from the first point, or zero when resPoints is empty, and the timestamp is
	/// set to now. The drawing is only built, not added to the list.
	/// </summary>
	internal DrawingObject CreateDrawing(string tool, List<DrawingPoint> resPoints, Color color, int thick, byte tickSize, DashStyle style, Dictionary<string, object> shapeProps, string jsonProps)
	{
		return new DrawingObject((resPoints.Count > 0) ? resPoints[0].Price : decimal.Zero, color, thick, tickSize, style, resPoints, shapeProps, tool, jsonProps)
		{
			Timestamp = DateTime.Now
		};
	}

	/// <summary>
	/// Returns null for a null, empty or whitespace ID; otherwise it returns the first drawing
	/// whose ID text matches ordinally.
	/// </summary>
	internal DrawingObject GetDrawing(string globalID)
	{
		if (string.IsNullOrWhiteSpace(globalID))
		{
			return null;
		}
		lock (_sync)
		{
			return _drawings.Find((DrawingObject x) => x.ID.ToString().Equals(globalID, StringComparison.Ordinal));
		}
	}

	/// <summary>
	/// Unlike Add and Remove, this runs synchronously on the caller's thread. It replaces the
	/// drawing that has the given ID with a new object built from the arguments, keeping its ID,
	/// timestamp and tick size; a mismatched tool name leaves the entry untouched. resPoints must
	/// hold at least one point, because its first point sets the price.
	/// </summary>
	internal void Update(Guid guid, string tool, List<DrawingPoint> resPoints, Color color, int thick, DashStyle style, Dictionary<string, object> shapeProps, string jsonProps, object source = null)
	{
		lock (_sync)
		{
			for (int i = 0; i < _drawings.Count; i++)
			{
				if (!(_drawings[i].ID != guid))
				{
					if (!string.Equals(tool, _drawings[i].ToolName, StringComparison.Ordinal))
					{
						break;
					}
					DrawingObject drawingObject = _drawings[i];
					_drawings[i] = new DrawingObject(resPoints[0].Price, color, thick, _drawings[i].TickSize, style, resPoints, shapeProps, tool, jsonProps)
					{
						ID = drawingObject.ID,
						Timestamp = drawingObject.Timestamp
					};
					// The changed event fires only when the rebuilt drawing differs from the old
					// one. A signal level whose long price moved then also gets a new timestamp
					// and an Edit message.
					if (!drawingObject.Similar(_drawings[i]))
					{
						this._drawingObjectChanged?.Invoke(this, new DrawingObjectsChangedEventArgs(_drawings[i], drawingObject)
						{
							Source = source
						});
						if (drawingObject.Type != PriceLevelType.Signal || drawingObject.PriceLong == _drawings[i].PriceLong)
						{
							break;
						}
						// The timestamp is refreshed after the changed event has fired, so
						// handlers that read it during the event see the previous value.
						_drawings[i].Timestamp = DateTime.Now;
						TradeApp.Core.ProgramCore.BusService.SendMessage(_owner, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _owner, _drawings[i]));
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Requests trades only when not already subscribed, at least one signal level is pending and
	/// the exchange is connected. When the exchange is disconnected, _isSubscribed stays false, so
	/// a later call can try again.
	/// </summary>
	internal void Subscribe()
	{
		if (_isSubscribed || !HasPendingSignalLevels() || _owner.Owner.ShortStatus != ExchangeStatus.Connected)
		{
			return;
		}
		_isSubscribed = true;
		_owner.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
	}

	/// <summary>
	/// The flag is cleared even while disconnected; in that case no unsubscribe request is sent.
	/// </summary>
	internal void Unsubscribe()
	{
		if (_isSubscribed)
		{
			_isSubscribed = false;
			if (_owner.Owner.ShortStatus == ExchangeStatus.Connected)
			{
				_owner.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
			}
		}
	}

	/// <summary>
	/// Copies the old state into a detached object, then overwrites the fields of current in place
	/// so every holder of that reference sees the new values. The price is taken from PriceLong.
	/// The changed event carries the new and old states and fires only when Similar reports a
	/// difference.
	/// </summary>
	private void Update(DrawingObject current, DrawingObject newValue, object source)
	{
		DrawingObject drawingObject = new DrawingObject(current.Price, current.Color, current.Thick, current.TickSize, current.DashStyle, current.Points, current.Properties, current.ToolName, current.PropertiesJSON)
		{
			IsActivated = current.IsActivated,
			ID = current.ID,
			Timestamp = current.Timestamp
		};
		current.PriceLong = newValue.PriceLong;
		current.Color = newValue.Color;
		current.DashStyle = newValue.DashStyle;
		current.Points = newValue.Points;
		current.Properties = newValue.Properties;
		current.PropertiesJSON = newValue.PropertiesJSON;
		current.Thick = newValue.Thick;
		current.Timestamp = newValue.Timestamp;
		current.IsActivated = newValue.IsActivated;
		if (!drawingObject.Similar(current))
		{
			this._drawingObjectChanged?.Invoke(this, new DrawingObjectsChangedEventArgs(current, drawingObject)
			{
				Source = source
			});
		}
	}
}
