// Stand-in for Xceed.Zip (part of Xceed Zip): a zip archive in a file, updated and extracted through
// the framework's System.IO.Compression. Not the vendor's library; it checks no licence.
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	/// <summary>
	/// Holds the key the caller sets; nothing checks it.
	/// </summary>
	public class Licenser
	{
		public static string LicenseKey { get; set; }
	}

	public class ZipEvents
	{
		public event ItemExceptionEventHandler ItemException;

		public event ByteProgressionEventHandler ByteProgression;

		internal void OnItemException(object sender, AbstractFile item, Exception exception)
		{
			if (ItemException != null)
			{
				ItemException(sender, new ItemExceptionEventArgs(item, exception));
			}
		}

		internal void OnByteProgression(object sender)
		{
			if (ByteProgression != null)
			{
				ByteProgression(sender, new ByteProgressionEventArgs());
			}
		}
	}

	/// <summary>
	/// A zip archive stored in a disk file. Between BeginUpdate and EndUpdate the archive is open
	/// for update and files copied into it are added; EndUpdate writes it out.
	/// </summary>
	public class ZipArchive : AbstractFolder
	{
		private DiskFile file;
		private System.IO.Compression.ZipArchive update;

		public ZipArchive(AbstractFile file)
		{
			this.file = file as DiskFile;
			if (this.file == null)
			{
				throw new NotSupportedException("A ZipArchive is stored only in a DiskFile.");
			}
			// An existing file is read as an archive at once, so one that is not a zip fails here.
			if (File.Exists(this.file.FullName))
			{
				ZipFile.OpenRead(this.file.FullName).Dispose();
			}
		}

		public override string Name
		{
			get { return file.Name; }
		}

		public void BeginUpdate(ZipEvents events, object userData)
		{
			FileStream stream = new FileStream(file.FullName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			try
			{
				update = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Update);
			}
			catch
			{
				stream.Close();
				throw;
			}
		}

		public void EndUpdate(ZipEvents events, object userData)
		{
			System.IO.Compression.ZipArchive archive = update;
			update = null;
			archive.Dispose();
		}

		/// <summary>
		/// Adds a disk file at the archive's root under its name, inside the current update or, with
		/// none begun, in an update of its own.
		/// </summary>
		internal void Add(DiskFile source, bool replace)
		{
			if (update == null)
			{
				BeginUpdate(null, null);
				try
				{
					Add(source, replace);
				}
				finally
				{
					EndUpdate(null, null);
				}
				return;
			}
			ZipArchiveEntry existing = update.GetEntry(source.Name);
			if (existing != null)
			{
				if (!replace)
				{
					throw new IOException("The archive " + Name + " already holds " + source.Name + ".");
				}
				existing.Delete();
			}
			update.CreateEntryFromFile(source.FullName, source.Name);
		}

		/// <summary>
		/// Extracts the files into the folder, entries in sub-folders only when recursive.
		/// </summary>
		public void CopyFilesTo(AbstractFolder destination, bool recursive, bool replace)
		{
			DiskFolder folder = destination as DiskFolder;
			if (folder == null)
			{
				throw new NotSupportedException("ZipArchive.CopyFilesTo copies only into a DiskFolder.");
			}
			using (System.IO.Compression.ZipArchive archive = ZipFile.OpenRead(file.FullName))
			{
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					string name = entry.FullName.Replace('\\', '/');
					if (name.EndsWith("/") || (!recursive && name.IndexOf('/') >= 0))
					{
						continue;
					}
					string path = folder.FullName + "/" + name;
					Directory.CreateDirectory(path.Substring(0, path.LastIndexOf('/')));
					entry.ExtractToFile(path, replace);
				}
			}
		}

		/// <summary>
		/// The archive's files whose names match one of the wildcard filters (* and ?).
		/// </summary>
		public AbstractFile[] GetFiles(bool recursive, string[] filters)
		{
			ArrayList files = new ArrayList();
			using (System.IO.Compression.ZipArchive archive = ZipFile.OpenRead(file.FullName))
			{
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					string name = entry.FullName.Replace('\\', '/');
					if (name.EndsWith("/") || (!recursive && name.IndexOf('/') >= 0))
					{
						continue;
					}
					foreach (string filter in filters)
					{
						string pattern = "^" + Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".") + "$";
						if (Regex.IsMatch(entry.Name, pattern, RegexOptions.IgnoreCase))
						{
							files.Add(new ZippedFile(this, entry.FullName, entry.Name, entry.Length));
							break;
						}
					}
				}
			}
			return (AbstractFile[])files.ToArray(typeof(AbstractFile));
		}

		/// <summary>
		/// Reads one entry into memory, so the archive is not held open.
		/// </summary>
		internal Stream ReadEntry(string fullName)
		{
			using (System.IO.Compression.ZipArchive archive = ZipFile.OpenRead(file.FullName))
			using (Stream input = archive.GetEntry(fullName).Open())
			{
				MemoryStream copy = new MemoryStream();
				input.CopyTo(copy);
				copy.Position = 0;
				return copy;
			}
		}
	}

	/// <summary>
	/// A file inside a zip archive, as GetFiles returns it.
	/// </summary>
	internal class ZippedFile : AbstractFile
	{
		private ZipArchive archive;
		private string fullName;
		private string name;
		private long size;

		internal ZippedFile(ZipArchive archive, string fullName, string name, long size)
		{
			this.archive = archive;
			this.fullName = fullName;
			this.name = name;
			this.size = size;
		}

		public override string Name
		{
			get { return name; }
		}

		public override long Size
		{
			get { return size; }
		}

		public override Stream OpenRead()
		{
			return archive.ReadEntry(fullName);
		}
	}
}
