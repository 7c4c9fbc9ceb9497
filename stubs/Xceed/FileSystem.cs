// Stand-in for Xceed.FileSystem (part of Xceed Zip): files and folders on disk, the event arguments
// and the licence key. Not the vendor's library; it checks no licence.
using System;
using System.IO;
using Xceed.Zip;

namespace Xceed.FileSystem
{
	/// <summary>
	/// Holds the key the caller sets; nothing checks it.
	/// </summary>
	public class Licenser
	{
		public static string LicenseKey { get; set; }
	}

	public abstract class AbstractFile
	{
		public abstract string Name { get; }

		public abstract long Size { get; }

		public abstract Stream OpenRead();

		/// <summary>
		/// The part of a path after its last '/' or '\' (paths here may use either separator).
		/// </summary>
		internal static string NameOf(string path)
		{
			return path.Substring(path.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
		}
	}

	public abstract class AbstractFolder
	{
		public abstract string Name { get; }
	}

	public class DiskFile : AbstractFile
	{
		internal readonly string FullName;

		public DiskFile(string path)
		{
			FullName = path;
		}

		public override string Name
		{
			get { return NameOf(FullName); }
		}

		public override long Size
		{
			get { return new FileInfo(FullName).Length; }
		}

		public override Stream OpenRead()
		{
			return File.OpenRead(FullName);
		}

		public void Delete()
		{
			File.Delete(FullName);
		}

		/// <summary>
		/// Copies the file into the root of a zip archive under its name. A failure is reported
		/// through the ItemException event and then thrown.
		/// </summary>
		public void CopyTo(ZipEvents events, object userData, AbstractFolder destination, bool replace)
		{
			ZipArchive archive = destination as ZipArchive;
			if (archive == null)
			{
				throw new NotSupportedException("DiskFile.CopyTo copies only into a ZipArchive.");
			}
			try
			{
				archive.Add(this, replace);
			}
			catch (Exception ex)
			{
				if (events != null)
				{
					events.OnItemException(archive, this, ex);
				}
				throw;
			}
			if (events != null)
			{
				events.OnByteProgression(archive);
			}
		}
	}

	public class DiskFolder : AbstractFolder
	{
		internal readonly string FullName;

		public DiskFolder(string path)
		{
			FullName = path;
		}

		public override string Name
		{
			get { return AbstractFile.NameOf(FullName); }
		}
	}

	public class ItemExceptionEventArgs : EventArgs
	{
		private AbstractFile currentItem;
		private Exception exception;

		internal ItemExceptionEventArgs(AbstractFile currentItem, Exception exception)
		{
			this.currentItem = currentItem;
			this.exception = exception;
		}

		public AbstractFile CurrentItem
		{
			get { return currentItem; }
		}

		public Exception Exception
		{
			get { return exception; }
		}
	}

	public delegate void ItemExceptionEventHandler(object sender, ItemExceptionEventArgs e);

	public class ByteProgressionEventArgs : EventArgs
	{
	}

	public delegate void ByteProgressionEventHandler(object sender, ByteProgressionEventArgs e);
}
