/*
 * File-system helpers: a recursive directory copy that logs failures instead of throwing, a
 * directory delete that resets file attributes first, and adding a file to a zip archive through a
 * temporary copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Utils
{
	internal static class FilesUtility
	{
		internal static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
		{
			var dir = new DirectoryInfo(sourceDir);

			if(!dir.Exists)
				return;

			try
			{
				// A failure here stops copying the rest of this level. Each subdirectory is copied
				// in its own call with its own catch, so a failing subfolder is logged and its
				// siblings are still copied.
				Directory.CreateDirectory(destinationDir);

				var files = dir.GetFiles();

				foreach(var file in files)
				{
					var targetFilePath = Path.Combine(destinationDir, file.Name);
					file.CopyTo(targetFilePath, overwrite: true);
				}

				if(recursive)
				{
					var subDirs = dir.GetDirectories();

					foreach(var subDir in subDirs)
					{
						var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
						CopyDirectory(subDir.FullName, newDestinationDir, true);
					}
				}
			}
			catch(Exception ex)
			{
				LogManager.Logging(AppNotification.DirCopyException, sourceDir, ex);
			}
		}

		internal static void DeleteDirectory(string dirPath)
		{
			var dir = new DirectoryInfo(dirPath);

			if(!dir.Exists)
				return;

			// Only files directly in dirPath get their attributes reset, for example to clear
			// read-only. Unlike CopyDirectory, errors here propagate to the caller.
			foreach(var file in dir.GetFiles())
			{
				file.Attributes = FileAttributes.Normal;
				file.Delete();
			}

			dir.Delete(recursive: true);
		}

		internal static void AddToArchive(ZipArchive archive, string filePath, string fileName, bool throwOnError = false)
		{
			string? tempFilePath = null;

			try
			{
				// The entry is made from a copy so a file held open elsewhere can still be read.
				// Each call uses its own copy name.
				tempFilePath = Path.Combine(SavingManager.SettingsPath, Guid.NewGuid().ToString("N") + ".tmp");

				File.Copy(filePath, tempFilePath);

				archive.CreateEntryFromFile(tempFilePath, fileName);

				File.Delete(tempFilePath);
			}
			catch(Exception ex)
			{
				LogManager.Logging(AppNotification.ArchiveFileException, filePath, ex);

				// Without throwOnError, the failure is logged and the archive simply lacks this
				// entry.
				if(throwOnError)
					throw;
			}
			finally
			{
				if(tempFilePath is not null)
					File.Delete(tempFilePath);
			}
		}
	}
}
