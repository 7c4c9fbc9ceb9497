using System;
using System.IO;
using System.Collections;

namespace ExchangeBackup
{
	/// <summary>
	/// All methods specific to Exchange Backup application. <br>
	/// </summary>
	public class ClientIntr
	{
		//session var
		private Session _session = null;

		// Client Interface Error - not in use
		private string clError = "test";
		
		#region ClientIntr Ctors
		/// <summary>
		/// Empty Constructor
		/// </summary>
		public ClientIntr(){}

		/// <summary>
		/// Constructor using Sessoin instance
		/// </summary>
		/// <param name="_sess">Session instance used by this client interface</param>
		public ClientIntr(Session _sess)
		{
			_session = _sess;
		}
		#endregion

		#region ClientIntr Properties
		/// <summary>
		/// Error occuring during call of a method, empty when no error happened
		/// </summary>
		public string ClientError
		{
			get{return clError;}
		}
		#endregion

		#region ClientIntr Methods

		//tst
		public string getTstStr() {return "Did you get this?";}
		
		/// <summary>
		/// Returns the directory node names in the selected Backup Source: [MailBoxes, Public Folders, Address Lists]
		/// </summary>
		/// <param name="rootDir">Root Directory to search for desired strNodeName - Such as MailBoxes/Public Folders/Address Lists</param>
		/// <param name="strNodeName">Name of node which we are trying to sel via selected Backup Source Tree</param>
		/// <param name="retDir">Node which we are trying to find</param>
		/// <returns>Node Names in an ArrayList</returns>
		public static ArrayList getIDirectories(IDirectories rootDir, string strNodeName, ref IDirectory retDir)
		{
			ArrayList arrNodeNames = new ArrayList();			

			foreach (IDirectory iD in rootDir)
			{
				if (strNodeName == "") 
				{
					arrNodeNames.Add(iD.Name);
				}
				else if (strNodeName == iD.Name) retDir = iD;

			}

			return arrNodeNames;
		}
		
		
		/// <summary>
		/// Returns the directory node names in the selected Backup Source with selected parent node: [MailBoxes/MailBox(es), Public Folders/Public Folder(s), Address Lists/Address List(s)]
		/// </summary>
		/// <param name="rootDir">Non-Root Directory which contains directory node to search for desired strNodeName - Sub-Directory where strNodeName should be in</param>
		/// <param name="strNodeName">Name of node which we are trying to sel via selected Backup Source Tree</param>
		/// <param name="retDir">Sub-Node which we are expecting to be retrieved and filled with the Backup Source Tree node names</param>
		/// <returns>Node Names in an ArrayList</returns>
		public static ArrayList getIDirectory(IDirectory rootDir, string strNodeName, ref IDirectory retDir) 
		{
			ArrayList arrNodeNames = new ArrayList();						

			//		iD must refresh for browsing directories added after initial opening
			rootDir.Open();

			foreach (IDirectory iD in rootDir.GetDirectories())
			{
				if (strNodeName == "") 
				{
					arrNodeNames.Add(iD.Name);
				}
				else if (strNodeName == iD.Name) retDir = iD;

			}

			return arrNodeNames;
		}


		/// <summary>
		/// Returns an array of node names based on the exchange content type selected: [MailBoxes, Public Folders, Address Lists]
		/// </summary>
		/// <param name="strNodeType">Exchange Backup Source Content type selected: [MailBoxes, Public Folders, Address Lists]</param>
		/// <param name="strNodeName">Name of the folder within the Exchange Backup Source content</param>
		/// <param name="_sess">LANRERO ExchangeBackup session object instance - current executing backup session</param>
		/// <returns>Array of all nodes in the final rest of the tree based on params</returns>
		public static string[] getNodes(string strNodeType, string strNodeName, Session _sess)
		{
			NodeState temp;
			temp.nodeType = "MailBoxes";
			temp.tag = _sess.MailBoxes;
			IDirectory iD = temp.tag as IDirectory;
			
			switch (strNodeType)
			{
				case "MailBoxes":
					temp.nodeType = "MailBoxes";
					temp.tag = _sess.MailBoxes;
					break;

				case "Address Lists":
					temp.nodeType = "Address Lists";
					temp.tag = _sess.GetAdressLists();
					break;

				case "Public Folders":
					temp.nodeType = "Public Folders";
					temp.tag = _sess.PublicFolders;
					break;
			}

			IDirectories rootDir = temp.tag as IDirectories;

			ArrayList tl;

			// free text?
			if ((strNodeName == "") || (strNodeName == null))
			{
				tl = getIDirectories(rootDir, "", ref iD);
				
				if (tl.Count > 0) return convList(tl); else return new string[]{"No Objects Found"};
			}
			else
			{
				// free text - parsed down...
				//"/" is the path delimiter
				string[] tokens = strNodeName.Split(new Char[]{'/'});
				string strNN = "";
				
				//strNodeName (or whatever is in the first array placehold)
				if (tokens[0] != "") 
				{
					//first node depends on content type selected which was already selected and is now passed in
					tl = getIDirectories(rootDir, tokens[0], ref iD);

					IDirectory id1 = iD;
					if (id1 == null) throw new DirectoryOpenException("Error in finding Object: " + tokens[0], tokens[0]);
					
					// now for all other nodes in heirarchy
					for (int i = 0; i < tokens.Length; i++) 
					{
						if (i + 1 >= tokens.Length) strNN = ""; else strNN = tokens[i + 1];
						tl = getIDirectory(id1, strNN, ref iD);
						id1 = iD;
					}

					if (tl.Count > 0) return convList(tl); else return new string[]{"No Objects Found"};
				}
				else
				{
					tl = getIDirectories(rootDir, "", ref iD);
				
					if (tl.Count > 0) return convList(tl); else return new string[]{"No Objects Found"};
				}
			}
		}
		
	
        /// <summary>
		/// Sets appropriate state for ExchangeBackup Source tree. Uses each IDirectory in the mailbox tree to search through object names in this function to find desired tree state.
		/// </summary>
		/// <param name="strNodeType">Type (of content) of this tree node expected to be found: [MailBoxes, Public Folders, Address Lists]</param>		
		/// <param name="strNodeName">Parsed desired node name - not entire path name</param>
		/// <param name="strOldNode">Last selected passed in node - if not null, indicates new selected node!</param>
		/// <param name="tempStor">Temporary storage for desired node so we don't have to continue processing this function.</param>
		/// <param name="_sess">LANRERO ExchangeBackup session object instance - current executing backup session</param>
		/// <param name="bm">Backup Manager responsible for LANRERO Backup Executing - used once to execute backup where applicable to selection</param>
		/// <param name="strBackupPath">BackupManager Path of IDirectory s- '\'</param>
		/// <param name="bMode">BackupMode [Normal, Incremental, and OverWrite] only </param>
		/// <returns>True/False - expansion existed and backup executed; false - otherwise</returns>
		public static bool checkNode(string strNodeType, string strNodeName, string strOldNode,
									Session _sess, ref ArrayList tempStor, BackupManager bm,
									string strBackupPath, BackupMode bMode) {
			
			NodeState temp, tempRet, tempFinal;
			string locA;
			ArrayList alNodePath = new ArrayList();
			ArrayList alNodeNames = new ArrayList();

			IDirectories rootDir;
			IDirectory retDir;

			bool nextLevelFound = false, oldNodeCached = false;
			bool ret2 = false; //need a false flag for when ex set isnt done

			int i = 0;

			// Looks for the nearest cached ancestor of the requested path; if none is cached, the
			// root level is loaded below.
			temp = checkEntry(strNodeName, strNodeType, tempStor);
				
			if (temp.nodeType == null) 
			{
				locA = _sess.Domain;

				temp.tag = strNodeType;
				temp.nodeType = "MailBoxFolder";
				retDir = temp.tag as IDirectory;

				switch (strNodeType)
				{
					case "MailBoxes":
						alNodePath.Clear();
						temp.nodeType = "MailBoxes";
						temp.tag = _sess.MailBoxes; //MailBoxes
						rootDir = temp.tag as IDirectories;
							
						if ((strNodeName == "") || (strNodeName == null))
						{
							// No node selected: backup every object of this content type
							try
							{
								// The total is counted first so the progress counters have a fixed
								// size before any backup starts.
								foreach (IDirectory id in rootDir)
								{
									_sess.ObjectCount = _sess.ObjectCount + 1;
								}

								_sess.ObjectSet = 1;

								i = 0;
								foreach (IDirectory id in rootDir)
								{
									// Each root object goes into its own subfolder named after the
									// object under the backup path.
									bm.ExBackup(BackupManager.AppendBS(strBackupPath) + id.Name, id, bMode);
									i++;
									_sess.ObjectDoneCount = i;
								}

								ret2 = true;
						    }
							catch (System.Exception exb)
							{
								// just fork this - if it stops any further progress, better luck next time
								_sess.SessionError = exb.ToString();
								ret2 = false;
							}
							return ret2;
						}
						
						//just assuming focus is on the root so add folders to temp mem tree 
						foreach (IDirectory id in rootDir)
						{
							// root level...
							if (id.Name == FirstLevel(strNodeName))
							{
								temp.tag = id;
								temp.nodeType = "MailBoxes";
								temp.path = id.Name;
							}
								
							tempRet = checkEntry(id.Name, strNodeType, tempStor);

							if (tempRet.nodeType == null) 
							{
								tempRet.tag = id; 
								tempRet.nodeType = strNodeType;
								tempRet.path = id.Name;
								tempStor.Add(tempRet);
							}
						}
						break;


					case "Address Lists":
						temp.nodeType = "Address Lists";
						temp.tag = _sess.GetAdressLists();
						rootDir = temp.tag as IDirectories;

						if ((strNodeName == "") || (strNodeName == null))
						{
							// No node selected: backup every object of this content type
							try
							{
								foreach (IDirectory id in rootDir)
								{
									_sess.ObjectCount = _sess.ObjectCount + 1;
								}
								_sess.ObjectSet = 1;

								i = 0;
								foreach (IDirectory id in rootDir)
								{
									bm.ExBackup(BackupManager.AppendBS(strBackupPath) + id.Name, id, bMode);
									i++;
									_sess.ObjectDoneCount = i;
								}

								ret2 = true;
						    }
							catch (System.Exception exb)
							{
								// just fork this - if it stops any further progress, better luck next time
								_sess.SessionError = exb.ToString();
								ret2 = false;
							}
							return ret2;
						}

						// Case Alt 2: beginning backup at root level - so build up the tree					
						foreach (IDirectory id in rootDir)
						{
							// if is for the first directory below LocalMachine directory!
							if (id.Name == FirstLevel(strNodeName))
							{
								temp.tag = id;
								temp.nodeType = "Address Lists";
								temp.path = id.Name;

							}
							tempRet = checkEntry(id.Name, strNodeType, tempStor);

							if (tempRet.nodeType == null) 
							{
								tempRet.tag = id; 
								tempRet.nodeType = strNodeType;
								tempRet.path = id.Name;
								tempStor.Add(tempRet);
							}
						}


						break;


					case "Public Folders":
						temp.nodeType = "Public Folders";
						temp.tag = _sess.PublicFolders;
						rootDir = temp.tag as IDirectories;

						if ((strNodeName == "") || (strNodeName == null))
						{
							// No node selected: backup every object of this content type
							try
							{
								foreach (IDirectory id in rootDir)
								{
									_sess.ObjectCount = _sess.ObjectCount + 1;
								}
								_sess.ObjectSet = 1;

								i = 0;
								foreach (IDirectory id in rootDir)
								{
									bm.ExBackup(BackupManager.AppendBS(strBackupPath) + id.Name, id, bMode);
									i++;
									_sess.ObjectDoneCount = i;
								}

								ret2 = true;
						    }
							catch (System.Exception exb)
							{
								// just fork this - if it stops any further progress, better luck next time
								_sess.SessionError = exb.ToString();
								ret2 = false;
							}
							return ret2;
						}
						
						//just assuming focus is on the root so add folders to temp mem tree 
						foreach (IDirectory id in rootDir)
						{
							// root level...
							if (id.Name == FirstLevel(strNodeName))
							{
								temp.tag = id;
								temp.nodeType = "Public Folders";
								temp.path = id.Name;
							}
								
							tempRet = checkEntry(id.Name, strNodeType, tempStor);

							if (tempRet.nodeType == null) 
							{
								tempRet.tag = id; 
								tempRet.nodeType = strNodeType;
								tempRet.path = id.Name;
								tempStor.Add(tempRet);
							}
						}

						break;

				}
			}


			// Goes down one level per pass, toward the child whose path is a prefix of the
			// requested path; a pass that finds nothing ends the loop with an error.
			while((strNodeName != temp.path)) 
			{ 
				//just in case...
				nextLevelFound = false;	
				tempFinal = temp;
				
				retDir = temp.tag as IDirectory;
				// no object of this type matched the first level
				if (retDir == null) {_sess.SessionError = "Error in finding Object: " + strNodeName; ret2 = false; break;}
				
				// temp is last matching from last click + old
				retDir.Open();

				foreach(IDirectory ib in retDir.GetDirectories())
				{
					if (nextLevelFound==false) 
					{
						locA = strNodeName;				

						//4 blocks as levels up
						while (locA != temp.path + "\\" + ib.Name && locA != temp.path && locA != "" && locA != null) locA = upFolderLevel(locA); 

						if (locA == temp.path + "\\" + ib.Name) 
						{
							tempRet.tag = ib;
							tempRet.nodeType = strNodeType;
							tempRet.path = temp.path + "\\" + ib.Name;
							temp = tempRet;
							nextLevelFound=true;
						}
					}

					if (oldNodeCached == false) 
					{
						locA = strOldNode;

						// Caches the child that lies on the path of the previously selected node,
						// so that branch can be found again later.
						if (locA != "" && locA != null) 
						while (locA != tempFinal.path && locA != "" && locA != null) 
						{
							if (locA == tempFinal.path + "\\" + ib.Name) 
							{
								tempRet.tag = ib;
								tempRet.nodeType = strNodeType;
								tempRet.path = tempFinal.path + "\\" + ib.Name;

								tempStor.Add(tempRet);
								oldNodeCached = true;
								break;
							}
							locA = upFolderLevel(locA);
						}
					}

					if (nextLevelFound == true && oldNodeCached == true) break;
				}

				if (temp.path == tempFinal.path) //if nothing changes in last iteration, dont let it infinite loop, and return a false flag for failure
				{_sess.SessionError = "Error in finding Object(after): " + temp.path; ret2 = false; break;}
			}

			// The backup runs only when the requested path was reached exactly; otherwise ret2
			// stays false and SessionError holds the reason.
			if (strNodeName == temp.path)
			{
				retDir = temp.tag as IDirectory;
				try
				{
					//retrieve flag var and go based one that + backup mode enum 
					bm.ExBackup(strBackupPath, retDir, bMode);
					ret2 = true;
				}
				catch (System.Exception exb)
				{
					// just fork this - if it stops any further progress, better luck next time
					_sess.SessionError = exb.ToString();
					ret2 = false;
				}
			}

			return ret2;
		}

		
		/// <summary>
		/// Check existing nodes in backup store for a matching Backup Source node name and returns this object
		/// </summary>
		/// <param name="strNodeName">Parsed desired node name - not entire path name</param>
		/// <param name="strNodeType">Type (of content) of this tree node expected to be found: [MailBoxes, Public Folders, Address Lists]</param>
		/// <param name="tStor">Array of existing backup source tree nodes to search through to find strNodeName</param>
		/// <returns>The node created to reresent this particular backup source tree node (folder)</returns>
		public static NodeState checkEntry(string strNodeName, string strNodeType, ArrayList tStor)
		{
			NodeState ret;
			ret.nodeType = null;
			ret.path = null;
			ret.tag = null;

			string nodePath;
			nodePath = strNodeName;

			while (nodePath != null)
			//works because naming structure goes directories before files/objects or whatever you want to call them
			{

				if (tStor != null)
				{
					int i = 0;
					
					while (i < tStor.Count)
					{
						NodeState t = (NodeState)tStor[i];

						if (t.nodeType == strNodeType)
						{
							if (t.path == nodePath)
							{
								ret = t;
								break;

							}
						}
					
						i = i + 1;
					}

					if (ret.nodeType == strNodeType) break;
					nodePath = upFolderLevel(nodePath);
				}
				else nodePath = null;
			}

			return ret;
		}
		
		/// <summary>
		/// Renders a stringfrom a passed in string array of all nodes found at each level
		/// </summary>
		/// <param name="arr">ArrayList input of node names that we want to convert into a string</param>
		/// <returns>string(s) containing all retrieved nodes</returns>
		public static string[] convList(System.Collections.ArrayList arr)
		{
			string[] retStr = new string[arr.Count];
			int i;

			for (i = 0; i < arr.Count; i++)
			{
				retStr[i] = arr[i].ToString();
			}
			return retStr;
		}

		/// <summary>
		/// Returns the first name in a passed in folder path. Uses '\' as a delimiter - ex: '\MailBoxes\MailBox1' exposed for Address(es)/Public Folder(s)
		/// </summary>
		/// <param name="sIn">Folder path which person wants the first name from.</param>
		/// <returns>The first delimited name in the passed in folder path</returns>
		public static string FirstLevel(string sIn)
		{
			string temp = sIn; int test = sIn.IndexOf("\\", 1); if (test > 0) temp = sIn.Substring(0, test); return temp;
		}

		/// <summary>
		/// Gets the first level in folder path passed. Typical used to trace up the folder heirarchy. Will return null if passed in value does not contain a sub-level. Uses '\' as a delimiter.
		/// </summary>
		/// <param name="sIn">Folder path to manipulate.</param>
		/// <returns>The next predecessor "up" in the folder path, null if there is none</returns>
		public static string upFolderLevel(string sIn)
		{
			string temp = null; int test = sIn.LastIndexOf("\\"); if (test > 0) temp = sIn.Substring(0, test); return temp;
		}
		#endregion 


		#region ClientIntr Implementations
		public void Open() 
		{
		}

		public IDirectories GetDirectories() 
		{
			return null;
		}

		public IDirectory Parent 
		{
			get 
			{
				return null;
			}
		}

		public string Path
		{
			get 
			{
				return null;
			}
		}

		public string Name 
		{
			get 
			{
				return null;
			}
		}

		public Session Session
		{
			get 
			{
				return null;
			}
		}

		public Metadata Metadata
		{
			get 
			{
				return null;
			}
		}
		#endregion

		#region ClientIntr Struct
		/// <summary>
		/// Structure implementing state for Exchange Backup Source Tree.
		/// </summary>
		public struct NodeState
		{
			public string nodeType;
			public object tag;
			public string path;
			
		}
		#endregion 
	}
}
