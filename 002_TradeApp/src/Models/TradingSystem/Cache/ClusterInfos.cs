/*
 * Fixed ring buffer of at most 100 cluster entries. Adds fill free slots until it is full; after
 * that, each add overwrites the oldest slot and advances Position, so index 0 always reads the
 * oldest retained entry.
 */
namespace TradeApp.Models.TradingSystem.Cache;

internal sealed class ClusterInfos
{
   internal const int MaxLength = 100;

   private readonly ClusterInfo[] _elements;


   public int Length { get; private set; }

   public int Position { get; private set; }


   public ClusterInfo this[int index] =>
      Position == 0
         ? _elements[index]
         : _elements[(index + Position) % MaxLength];

   public ClusterInfo this[int index, int startPosition] =>
      startPosition == 0
         ? _elements[index]
         : _elements[(index + startPosition) % MaxLength];


   public ClusterInfos()
   {
      _elements = new ClusterInfo[MaxLength];
   }


   internal ClusterInfo AddClusterElement(ClusterInfo newElement)
   {
      // Example: after 101 adds, Length is 100, slot 0 holds the newest entry and Position is 1.
      _elements[(Position + Length) % MaxLength] = newElement;

      if (Length < MaxLength)
         Length++;
      else
      {
         var newPosition = Position + 1;
         Position = newPosition;
         Position = newPosition % MaxLength;
      }

      return newElement;
   }


   internal ClusterInfo? Last() => Length != 0 ? this[Length - 1] : null;
}
