using System;
using System.Xml.Serialization; 
 
namespace ExchangeBackup
{
	/// <summary>
	/// Represtentation of WebDAV file properties of an object.<br>
	/// </summary>
	[Serializable]
	public class Metadata
	{
		public Metadata()
		{
		}

		/// <summary>
		/// Queries the metadata for a particular property
		/// </summary>
		/// <param name="propertyName"></param>
		/// <returns>Value of the requested property as string, null if not existing</returns>
		public string GetProperty( string propertyName )
		{
			foreach( MetadataProperty prop in _properties )
			{
				if( prop.Name == propertyName )
					return prop.Value.ToString();	
			}

			return null;
		}

		#region Serialization/Deserialization
		private static object _lockFlag = new object();
		private static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter _serializerInstance;

		/// <summary>
		/// The formatter is not part of the XML form and is created lazily once, under a lock so
		/// that concurrent first calls share one instance.
		/// </summary>
		[XmlIgnore]
		public static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter MetadataSerializer
		{
			get
			{
				lock( _lockFlag )
				{
					if( _serializerInstance == null )
					{
						_serializerInstance = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter(); 
					}
				}
				return _serializerInstance;
			}
		}
		#endregion

		#region The backupfile
		/// <summary>
		/// The parent link makes the metadata a chain up to the root; serializing one entry also
		/// writes all of its ancestors.
		/// </summary>
		private Metadata _parent;		
		private string _contentClass;		
		private string _mapiClass;
		private string _displayName;
		private string _contentType;
		private MetadataProperty[] _properties;
		private string _href;

		/// <summary>
		/// The content class of this item
		/// </summary>
		public string ContentClass
		{
			get
			{
				return _contentClass;
			}

			set
			{
				_contentClass = value;
			}
		}

		/// <summary>
		/// The mapi class of this item
		/// </summary>
		public string MapiClass
		{
			get
			{
				return _mapiClass;
			}

			set
			{
				_mapiClass = value;
			}
		}


		/// <summary>
		/// The display name of this item
		/// </summary>
		public string DisplayName
		{
			get
			{
				return _displayName;
			}

			set
			{
				_displayName = value;
			}
		}

		/// <summary>
		/// The content type of this item
		/// </summary>
		public string ContentType
		{
			get
			{
				return _contentType;
			}

			set
			{
				_contentType = value;
			}
		}

		/// <summary>
		/// The item path in exchange
		/// </summary>
		public string Href
		{
			get
			{
				return _href;
			}

			set
			{
				_href = value;
			}
		}

		/// <summary>
		/// The metadata properties for the entry
		/// </summary>
		public MetadataProperty[] Properties
		{
			get
			{
				return _properties;
			}
			set
			{
				_properties = value;
			}
		}

		/// <summary>
		/// The parent item; null when it is the root item.
		/// </summary>
		public Metadata Parent
		{
			get
			{
				return _parent;
			}
			set
			{
				_parent = value;
			}
		}	
		#endregion
	}
}
