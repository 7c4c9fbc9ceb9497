namespace ExchangeBackup
{
	/// <summary>
	/// Summary description for Configuration.
	/// </summary>
	public class Configuration
	{
		private Configuration()
		{
		}

        //backup file is ("directory.metadata")
        public static string MetaDataFileName
        { 
            get
            {
                return "directory.metadata";
            }
        }
	}
}
