/*
 * Builds file and folder paths under a root folder for a map type. The layout is root/type/A for
 * .gpd files, root/type/_ for .lst files and the T and O folders, plus root/M and root/C. The
 * parameterless variants read the public static RootFolder and DefaultMapType on every call, so
 * assigning those fields redirects every later call. GetMapKind derives a type of "M" or "MS" from
 * a map name, and GetMapSetFlag turns that type into 1 or 0. FindFileIgnoreCase resolves a built
 * path to an existing file whose name may differ only in letter case.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace MapData
{
	public static class MapPaths
	{
		[SpecialName]
		public static string BaseDirectoryPath()
		{
			return Path.Combine(MapPaths.RootFolder, "M");
		}

		[SpecialName]
		public static string TileGpdPath()
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				MapPaths.DefaultMapType,
				"A",
				"tile.gpd"
			});
		}

		[SpecialName]
		public static string ObjectGpdPath()
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				MapPaths.DefaultMapType,
				"A",
				"obj.gpd"
			});
		}

		[SpecialName]
		public static string MapObjectGpdPath()
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				MapPaths.DefaultMapType,
				"A",
				"Mapobj.gpd"
			});
		}

		[SpecialName]
		public static string TileListPath()
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				MapPaths.DefaultMapType,
				"_",
				"tile.lst"
			});
		}

		[SpecialName]
		public static string ObjectListPath()
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				MapPaths.DefaultMapType,
				"_",
				"obj.lst"
			});
		}

		[SpecialName]
		public static string CurrentTileFolderPath()
		{
			return MapPaths.GetTileFolder(MapPaths.DefaultMapType);
		}

		[SpecialName]
		public static string CurrentObjectFolderPath()
		{
			return MapPaths.GetObjectFolder(MapPaths.DefaultMapType);
		}

		public static string GetTileFolder(string mapType)
		{
			return Path.Combine(MapPaths.RootFolder, mapType, "_", "T");
		}

		public static string GetObjectFolder(string mapType)
		{
			return Path.Combine(MapPaths.RootFolder, mapType, "_", "O");
		}

		public static string GetTileGpdPath(string mapType)
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				mapType,
				"A",
				"tile.gpd"
			});
		}

		public static string GetObjectGpdPath(string mapType)
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				mapType,
				"A",
				"obj.gpd"
			});
		}

		public static string GetMapObjectGpdPath(string mapType)
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				mapType,
				"A",
				"Mapobj.gpd"
			});
		}

		public static string GetTileListPath(string mapType)
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				mapType,
				"_",
				"tile.lst"
			});
		}

		public static string GetObjectListPath(string mapType)
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				mapType,
				"_",
				"obj.lst"
			});
		}

		/// <summary>
		/// The comparison ignores case, so "ms" also gives 1. Any other value, including null,
		/// gives 0.
		/// </summary>
		public static int GetMapSetFlag(string mapType)
		{
			return string.Equals(mapType, "MS", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		}

		[SpecialName]
		public static string CategoryRootPath()
		{
			return Path.Combine(MapPaths.RootFolder, "C");
		}

		[SpecialName]
		public static string CategoryFolderPath()
		{
			return Path.Combine(new string[]
			{
				MapPaths.RootFolder,
				"C",
				"_"
			});
		}

		public static string GetMapKind(string mapName)
		{
			string text = mapName;
			if (text.StartsWith("Map", StringComparison.OrdinalIgnoreCase))
			{
				text = text.Substring(3);
			}
			// The second character left after the optional prefix decides the kind. "Map12" leaves
			// "12", whose '2' gives "MS", while "Map15" gives "M". A remainder shorter than two
			// characters also gives "M".
			if (text.Length < 2 || ("23").IndexOf(text[1]) < 0)
			{
				return "M";
			}
			return "MS";
		}

		public static string FindFileIgnoreCase(string path)
		{
			// An exact existing path is returned unchanged without scanning the directory.
			if (File.Exists(path))
			{
				return path;
			}
			string directoryName = Path.GetDirectoryName(path);
			string fileName = Path.GetFileName(path);
			// A bare file name has no directory part, so the method returns null instead of
			// searching the working directory.
			if (string.IsNullOrEmpty(directoryName))
			{
				return null;
			}
			if (!Directory.Exists(directoryName))
			{
				return null;
			}
			// Only the file name is compared case-insensitively; the directory part must already
			// exist as given. The first match in enumeration order is returned.
			foreach (string text in Directory.EnumerateFiles(directoryName))
			{
				string candidateName = Path.GetFileName(text);
				if (string.Equals(candidateName, fileName, StringComparison.OrdinalIgnoreCase))
				{
					return text;
				}
			}
			return null;
		}

		/// <summary>
		/// The default root is relative, so the built paths resolve against the process working
		/// directory.
		/// </summary>
		public static string RootFolder = "Street";

		public static string DefaultMapType = "M";
	}
}
