namespace ExchangeBackup
{
	/// <summary>
	/// MAPI properties (by their Exchange schema names) that an item keeps in its backup metadata
	/// when its own fields do not carry them: journal entries, tasks and notes. GetFolderQuery adds
	/// them to the item query, and BackupItem stores their values.
	/// </summary>
	public class MAPIProperties
	{
		private MAPIProperties()
		{
		}

		const string Common = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/";
		const string TaskSet = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/";
		const string JournalSet = "http://schemas.microsoft.com/mapi/id/{0006200A-0000-0000-C000-000000000046}/";
		const string NoteSet = "http://schemas.microsoft.com/mapi/id/{0006200E-0000-0000-C000-000000000046}/";

		/// <summary>
		/// Kept for every minimized item: enough to recreate it with its subject, body and date.
		/// </summary>
		static readonly string[] MinimalProperties = new string[]
		{
			"DAV:displayname",
			"urn:schemas:httpmail:subject",
			"urn:schemas:httpmail:textdescription",
			"urn:schemas:httpmail:datereceived"
		};

		/// <summary>
		/// Journal entries (urn:content-classes:activity).
		/// </summary>
		public class Journal
		{
			public static readonly string[] Properties = new string[]
			{
				"urn:schemas:httpmail:subject",
				"urn:schemas:httpmail:textdescription",
				"urn:schemas:httpmail:datereceived",
				JournalSet + "0x00008700",	// entry type
				JournalSet + "0x00008706",	// start
				JournalSet + "0x00008707",	// duration
				JournalSet + "0x00008708",	// end
				Common + "0x00008539"		// companies
			};
		}

		/// <summary>
		/// Tasks (urn:content-classes:task).
		/// </summary>
		public class Task
		{
			public static readonly string[] Properties = new string[]
			{
				"urn:schemas:httpmail:subject",
				"urn:schemas:httpmail:textdescription",
				"urn:schemas:httpmail:datereceived",
				TaskSet + "0x00008101",		// status
				TaskSet + "0x00008102",		// percent complete
				TaskSet + "0x00008104",		// start date
				TaskSet + "0x00008105",		// due date
				TaskSet + "0x0000810f",		// date completed
				TaskSet + "0x0000811c",		// complete
				Common + "0x00008503",		// reminder set
				Common + "0x00008502"		// reminder time
			};
		}

		/// <summary>
		/// Notes (urn:content-classes:note).
		/// </summary>
		public class Note
		{
			public static readonly string[] Properties = new string[]
			{
				"urn:schemas:httpmail:subject",
				"urn:schemas:httpmail:textdescription",
				"urn:schemas:httpmail:datereceived",
				NoteSet + "0x00008b00",		// colour
				NoteSet + "0x00008b02",		// width
				NoteSet + "0x00008b03",		// height
				NoteSet + "0x00008b04",		// left
				NoteSet + "0x00008b05"		// top
			};
		}

		/// <summary>
		/// The extra properties for an item query of the given content class: the minimal list when
		/// minMessage is set, the class's own list for journal entries, tasks and notes, and null for
		/// the classes whose item fields serve as they are.
		/// </summary>
		public static string[] GetPropertiesByContentClass(string contentClass, bool minMessage)
		{
			if (minMessage)
				return MinimalProperties;

			switch (contentClass)
			{
				case "urn:content-classes:activity":
					return Journal.Properties;
				case "urn:content-classes:task":
					return Task.Properties;
				case "urn:content-classes:note":
					return Note.Properties;
			}
			return null;
		}
	}
}
