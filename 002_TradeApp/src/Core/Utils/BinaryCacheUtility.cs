/*
 * Saves a long-to-long dictionary to a flat binary file and reads it back. The file holds a 32-bit
 * entry count followed by that many pairs of 64-bit key and value, so the save and load methods
 * must keep the same order.
 */
using TradeApp.Models.Notification;

namespace TradeApp.Core.Utils;

internal static class BinaryCacheUtility
{
   internal const string BinFileExtension = ".bin";
   internal const string IndexFileExtension = ".idx";


   internal static void SaveDictionaryToFile(Dictionary<long, long> dictionary, string filePath)
   {
      try
      {
         using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
         using var writer = new BinaryWriter(fileStream);

         // The count comes first so the loader knows how many pairs to read; FileMode.Create
         // overwrites any existing file.
         writer.Write(dictionary.Count);
         foreach (var kvp in dictionary)
         {
            writer.Write(kvp.Key);
            writer.Write(kvp.Value);
         }
      }
      catch (Exception exception)
      {
         ProgramCore.LogManager.Logging(AppNotification.CacheException, exception);
      }
   }


   internal static Dictionary<long, long> LoadDictionaryFromFile(string filePath)
   {
      var dict = new Dictionary<long, long>();
      if (!File.Exists(filePath))
      {
         return dict;
      }

      try
      {
         using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
         using var reader = new BinaryReader(fileStream);

         var count = reader.ReadInt32();
         for (var index = 0; index < count; index++)
         {
            var startTimestamp = reader.ReadInt64();
            var fileSize = reader.ReadInt64();
            // TryAdd keeps the first value if a key appears twice in the file.
            dict.TryAdd(startTimestamp, fileSize);
         }
      }
      catch (Exception exception)
      {
         // Read errors are logged rather than thrown, and pairs read before a truncated or corrupt
         // entry stay in the returned dictionary.
         ProgramCore.LogManager.Logging(AppNotification.CacheException, exception);
      }

      return dict;
   }
}
