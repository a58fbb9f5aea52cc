using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System.Text;

namespace PdpHotfolder
{
	/// <summary>
	/// Windows service that watches the JDF input folder and passes each new JDF to
	/// PdpHotfolderClass.
	/// </summary>
	public class PdpHotfolderService : ServiceBase
	{

		// FileSystemWatcher object to watch for input JDF files
		private System.IO.FileSystemWatcher watcher;
		// Hotfolder class defined below... handles actual processing for events
		private PdpHotfolderClass hotfolder;

		// Event Log object to track all service events
		private EventLog eventLog;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PdpHotfolderService()
		{
			InitializeComponent();
			// Initialize the Hotfolder event handler object
			hotfolder = new PdpHotfolderClass();
		}

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new PdpHotfolderService() };
			// Blocks until the service stops.
			ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.watcher = new System.IO.FileSystemWatcher();
			this.eventLog = new System.Diagnostics.EventLog();

			((System.ComponentModel.ISupportInitialize)(this.watcher)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();

			// 
			// watcher
			// 
			this.watcher.EnableRaisingEvents = true;

			// 
			// eventLog
			// 
			this.eventLog.EnableRaisingEvents = true;
			this.eventLog.Log = "Application";
			this.eventLog.Source = "Prinergy Digital Print Hotfolder";

			// 
			// PdpHotfolderService
			// 
			this.ServiceName = "Prinergy Digital Print Hotfolder";

			((System.ComponentModel.ISupportInitialize)(this.watcher)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing && components != null) 
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The watcher gets its path and filter from the ini before events are enabled.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			try
			{
				// Setup the Hotfolder details from ini file
				// Ftrigger actives NewFileToProcess function below on new JDF FileSystemEvent
				hotfolder.SetupHotfolder(watcher);
				watcher.Created += new FileSystemEventHandler(OnChanged);
				watcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				// Catch any unexpected (i.e. not properly handled) exceptions
				eventLog.WriteEntry("UNEXPECTED ERROR OnStart: " + ex.Message, EventLogEntryType.Error);
				// Rethrowing makes the start fail, so the service does not report running without
				// a watcher.
				throw (ex);
			}

		}
 
		protected override void OnStop()
		{
			try
			{
				// Do not monitor the directory while service is stopped
				watcher.EnableRaisingEvents = false;
			}
			catch (Exception ex)
			{
				// Catch any unexpected (i.e. not properly handled) exceptions
				eventLog.WriteEntry("UNEXPECTED ERROR OnStop: " + ex.Message, EventLogEntryType.Error);
				throw (ex);
			}
		}

		/// <summary>
		/// Errors are written to the Event Log and not rethrown, so a bad job does not end the
		/// service process.
		/// </summary>
		private void OnChanged(object source, FileSystemEventArgs ev)
		{
			try
			{
				// Send a new input file to be processed
				hotfolder.NewFileToProcess(ev.FullPath);
			}
			catch (Exception ex)
			{
				// Catch any unexpected (i.e. not properly handled) exceptions
				eventLog.WriteEntry("UNEXPECTED ERROR OnChanged: " + ex.Message, EventLogEntryType.Error);
			}
		}

	}

	/// <summary>
	/// Submits one JDF plus its print file to the tool, logs the result and moves or deletes both
	/// files.
	/// </summary>
	class PdpHotfolderClass
	{
		PdpHotfolderIni settings = null;
		/// <summary>
		/// Indexed by the return code read from the results file; codes outside 0..4 are logged as
		/// the raw number.
		/// </summary>
		string[] FfpmReturnCodes = { "Success","Printer could not be set",
			"Job ticket could not be set","Command line parameters could not be set",
			"Job submission failed"};

		// Sets the FileSystemWatcher object on Output Folder w/defaults from hotfolder config file
		public void SetupHotfolder(FileSystemWatcher watcher)
		{
			// Read the PDP Hotfolder configuration file (found in the Bin directory)
			settings = new PdpHotfolderIni();
			// Defaults first, then the ini; only keys present and non-empty replace a default.
			// Directories are created afterwards, so they follow the ini's folder names and flags.
			settings.SetToDefaults();
			settings.ReadIniFile();
			// Create a new hotfolder if it doesn't already exist
			settings.CreateDirectoriesIfNeeded();
			// Set watcher to the output folder for JDF and PDF files
			watcher.Path = settings.JdfInputFullPath;
			// Watch for changes in LastWrite times and sizes, and the renaming of files or directories
			watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName 
				| NotifyFilters.DirectoryName | NotifyFilters.Size;
			// Only JDF files raise events; print files are found through each JDF's FileSpec.
			watcher.Filter = "*.jdf";
		}

		// Process a new JDF file input and its associated PDL file
		public void NewFileToProcess(string inputFile)
		{

			string FfpmPrintQueue = null;   // XPPS PQ URL (from JDF input file)
			string PdlFile = null;          // PDF input file (from JDF input file)
			string jdfSecure = null;        // JDF input file (after it is secured)
			string pdlSecure = null;        // PDL input file (after it is secured
			string cmdOutput = System.String.Empty;
			StreamReader r = StreamReader.Null;
			bool cmdSucceeded = false;      // Result of running the digital press tool

			try
			{
				WriteToLogFile("Hotfolder activated by file " + Path.GetFileName(inputFile));
				WaitForFileInUse(inputFile);
				jdfSecure = SecureFileForProcessing(inputFile);
				
				// Extract needed fields from JDF File
				if (ExtractFfpmInfoFromJdf(jdfSecure, ref FfpmPrintQueue, ref PdlFile))
				{
					// The print file path comes from the JDF, so it must resolve under
					// HotfolderLocation before it is moved or handed to the tool; otherwise the
					// job is rejected. Any folder under the root qualifies, not only
					// PdlInputFolder.
					if (!IsInsideHotfolder(PdlFile))
						throw new ApplicationException("Print file lies outside the hotfolder: " + PdlFile, null);
					pdlSecure = SecureFileForProcessing(PdlFile);
					StringBuilder ffpmCmdLine = new StringBuilder();
					// Create a Command Line to submit the job to the Xerox Digital Press
					ffpmCmdLine.Append(" -p \"" + FormatPrintQueueArgs(FfpmPrintQueue).Replace("\"", "") + "\"");               
					ffpmCmdLine.Append(" -f \"" + AddEscapeToUncPaths(pdlSecure) + "\"");                
					ffpmCmdLine.Append(" -jt \"" + AddEscapeToUncPaths(jdfSecure) + "\"");                
					ffpmCmdLine.Append(" -log \"" + AddEscapeToUncPaths(settings.FfpmResultsFullPath) + "\"");
					WriteToLogFile("Executing: \"" + settings.FfpmCommand + "\"" + 
						ffpmCmdLine.ToString());
					
					// Clear the last job's results file, so that it is never read as this job's
					File.Delete(settings.FfpmResultsFullPath);
					// Run the FFPM transmit utility to submit the job
					if (RunCommand(settings.FfpmCommand,ffpmCmdLine.ToString(),
						settings.CommandTimeout,ref cmdOutput))
					{ 
						// Process FFPM Return Code from results file
						if (File.Exists(settings.FfpmResultsFullPath))
						{
							FileStream fs = File.OpenRead(settings.FfpmResultsFullPath);
							r = new StreamReader(fs);
							// Only the first line of the results file is read; non-numeric text
							// throws FormatException, logged as a format problem and the job is
							// rejected.
							int ffpmRetCode = Convert.ToInt32(r.ReadLine());
							// Job submitted successfully
							if (ffpmRetCode == 0)
							{
								WriteToLogFile("File: " + Path.GetFileName(pdlSecure) +
									" submitted to " + FormatPrintQueueArgs(FfpmPrintQueue));
								cmdSucceeded = true;
							}
							else
							{
								// Unsuccessful ffpm return code
								if ((ffpmRetCode >= 0) && (ffpmRetCode < FfpmReturnCodes.Length))
								{
									WriteToLogFile(string.Format("****FAIL {0}: could not submit {1} + {2} to {3}.",
										FfpmReturnCodes[ffpmRetCode], Path.GetFileName(jdfSecure),
										Path.GetFileName(pdlSecure), FfpmPrintQueue));  
								}
								else
								{
									// Unknown return code (!)
									WriteToLogFile(string.Format("****FAIL {0}: could not submit {1} + {2} to {3}.",
										ffpmRetCode,Path.GetFileName(jdfSecure),
										Path.GetFileName(pdlSecure), FfpmPrintQueue)); 
								}
								// Process console returns from FFPM Transmit using Command Line
								if ((cmdOutput != "") && (settings.CaptureFfpmConsole))
								{
									WriteToLogFile("########## Start of FFPM Console ###########");
									WriteToLogFile(cmdOutput);
									WriteToLogFile("########## End of FFPM Console ###########");
								}
							}
						}
						else
						{
							// Unsuccessful ffpm results file (!)
							WriteToLogFile("**WARNING: Could not find the digital print tool results file: " +
								settings.FfpmResultsFile + "."); 
							if ((cmdOutput != "") && (settings.CaptureFfpmConsole))
							{
								WriteToLogFile("########## Start of FFPM Console ###########");
								WriteToLogFile(cmdOutput);
								WriteToLogFile("########## End of FFPM Console ###########");
							}
						}
					}
					else
					{
						// Unable to run ffpm command line (!)
						WriteToLogFile("****FAIL: Failed to run the digital print tool: " +
							settings.FfpmCommand + "."); 
						if (cmdOutput != "")
						{
							WriteToLogFile("########## Start of FFPM Console ###########");
							WriteToLogFile(cmdOutput);
							WriteToLogFile("########## End of FFPM Console ###########");
						}
					}
				}
				else
				{
					// Unable to extract data from JDF File (!)
					WriteToLogFile("****FAIL: Failed to extract information from JDF file: " +
						Path.GetFileName(jdfSecure) + "."); 
				}
			}
			catch( System.Xml.XmlException ex)
			{
				// Attempted catch/log (for return) to failure for XML Format Errors
				WriteToLogFile("****FAIL on XML Parsing Problem: " + PrintError(ex,null));
			}
			catch (System.IO.FileNotFoundException ex)
			{
				// Attempted catch/log (for return) to failure for File Not Found
				WriteToLogFile("****FAIL on File Not Found: " + PrintError(ex,null));
			}
			catch (System.Xml.XPath.XPathException ex)
			{
				// Attempted catch/log (for return) to failure for XPath problems
				WriteToLogFile("****FAIL on XPath Query: " + PrintError(ex,null));
			}
			catch (System.FormatException ex)
			{
				// Attempted catch/log (for return) to failure for Improper Format
				WriteToLogFile("****FAIL on File Format Problem: " + PrintError(ex,null));
			}
			catch(System.Exception ex)
			{
				// Attempted catch/log (for return) to failure for uncategorized exceptions
				WriteToLogFile("****FAIL (Uncategorized): " + PrintError(ex,null));
			}
			finally
			{
				// r is still StreamReader.Null unless a results file was opened, so this Close is
				// valid on every path.
				r.Close();
				// Post-process JDF & PDF input files (send to processed or rejected folder)
				CleanupFiles(cmdSucceeded,jdfSecure,pdlSecure);
			}
		}

		private bool IsInsideHotfolder(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			// The trailing separator keeps a sibling such as "D:\PDP_Hotfolders2\a.pdf" from
			// matching the root "D:\PDP_Hotfolders".
			string basePath = Path.GetFullPath(settings.HotfolderLocation)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// GetFullPath resolves ".." segments first, so "D:\PDP_Hotfolders\..\x.pdf" is
			// compared as "D:\x.pdf" and fails.
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private void WaitForFileInUse(string FileName) 
		{
			// Always sleeps once, then up to four more times while the file is absent; with the
			// 500 ms default that is at most 2.5 s. Returns whether or not the file appeared.
			System.Threading.Thread.Sleep(settings.HotfolderProcessingDelay);
			for (int i=1; i <= 4; i++)
			{
				if(File.Exists(FileName))
					break;
				System.Threading.Thread.Sleep(settings.HotfolderProcessingDelay);
			}
		}

		private static string FormatPrintQueueArgs (string input)
		{
			string PQProtocol=null;
			string PQLogin=null;
			string PQLocation=null;
			// Extract Printer Queue Protocol (e.g. "LPR")
			int iEndProtocol = input.IndexOf(",");
			if (iEndProtocol==-1)
				throw new ApplicationException("Failed Parsing FFPM Print Queue String: " + input, null);
			// Extract Printer Queue Login (e.g. "lp")
			int iEndLogin = input.IndexOf(",",iEndProtocol+1);
			if (iEndLogin==-1)
				throw new ApplicationException("Failed Parsing FFPM Print Queue String: " + input, null);
			// Extract Printer Queue Location (e.g. "prep4dp/lp")
			int iEndLocation = input.IndexOf(",",iEndLogin+1);
			if (iEndLocation==-1)
				throw new ApplicationException("Failed Parsing FFPM Print Queue String: " + input, null);
			PQProtocol = input.Substring(0,iEndProtocol);
			PQLogin = input.Substring(iEndProtocol+1,iEndLogin-iEndProtocol-1);
			PQLocation = input.Substring(iEndLogin+1,iEndLocation-iEndLogin-1);
			// The string needs at least three commas or this throws. Only IPP is rewritten, e.g.
			// "IPP,lp,prep4dp/lp,..." gives "/lp/prep4dp/lp"; any other protocol returns the input
			// unchanged.
			if (PQProtocol == "IPP")
			{
				return "/" + PQLogin  + "/" + PQLocation;
			}
			return input;
		}

		private bool ExtractFfpmInfoFromJdf(string document, ref string FfpmPrintQueue, ref string PdlFile)
		{
			bool resultFlag=false;

			// Load supplied Xml file into a DataDocument object 
			System.Xml.XmlNode pNode=null;
			System.Xml.XmlDataDocument doc = new System.Xml.XmlDataDocument();
			// With no resolver, external DTDs and entities named in the JDF are not fetched while
			// loading.
			doc.XmlResolver = null;
			doc.Load(document);

			// Set up the namespace manager with the namespace we must deal with
			System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
			// Elements must be in this namespace or both queries find nothing and throw;
			// DefaultXmlNamespace in the ini overrides the JDF 1.1 default.
			nsMgr.AddNamespace("jdf",settings.DefaultXmlNamespace);

			// Select the Comment node with the FFPM Print Queue URL and extract the URL from the node
			pNode = doc.SelectSingleNode("//jdf:Comment[@Name=\"DramevelPrinergyDigitalPrintToXeroxFreeFlowPrinterQueueDetails\"]", nsMgr);
			if (pNode != null)
			{
				FfpmPrintQueue = pNode.InnerText.Trim();
			}
			else
			{
				throw new ApplicationException("Could not find the URL in the digital print queue information in the JDF File: "+ document);
			}

			// Select the RunList/LayoutElement/FileSpec node for the PDF file URL, which is the first path in the file
			pNode = doc.SelectSingleNode("//jdf:RunList/jdf:LayoutElement/jdf:FileSpec", nsMgr);
			if(pNode != null)
			{
				// Create a navigator and move it to the cursor to find the URL
				System.Xml.XPath.XPathNavigator nav = pNode.CreateNavigator();
				if(nav.MoveToAttribute("URL",""))
				{
					// Take the URL and change it to a Local Path
					System.Uri uri = new Uri(nav.Value);
					PdlFile = uri.LocalPath;
					resultFlag = true;
				}
				else
				{
					throw new ApplicationException("Could not find the URL in the FileSpec Node in the JDF File: "+ document);
				}
			}
			else
			{
				throw new ApplicationException("Could not find the FileSpec Node in the JDF File: "+ document);
			}
			// Either returns true or throws, so the "Failed to extract" branch in the caller is
			// reached only by exceptions.
			return resultFlag;
		}

		private bool RunCommand(string exeName, string argsLine, int timeoutSeconds, ref string output)
		{
			StreamReader r = StreamReader.Null;
			bool cmdExited = false;
			try
			{
				Process myProcess = new Process();
				myProcess.StartInfo.FileName = exeName;
				myProcess.StartInfo.Arguments = argsLine;
				myProcess.StartInfo.UseShellExecute = false;
				myProcess.StartInfo.CreateNoWindow = true;
				myProcess.StartInfo.RedirectStandardOutput = true;
				
				myProcess.Start();

				// 0 means wait without limit; ReadIniFile keeps the default for values <= 0, so
				// configuration never selects this branch.
				if (timeoutSeconds == 0) 
				{
					r = myProcess.StandardOutput;
					output = r.ReadToEnd();
					myProcess.WaitForExit();
				}
				else
				{
					// Read the output while waiting, so the tool never blocks on a full pipe
					r = myProcess.StandardOutput;
					System.Threading.Tasks.Task<string> outputRead = r.ReadToEndAsync();
					// Timeout is in seconds, e.g. the 600 default waits up to 600,000 ms.
					cmdExited = myProcess.WaitForExit(timeoutSeconds*1000);
					if (cmdExited)
					{
						output = outputRead.Result;
					}
					else
					{
						// This text replaces the console output and, being non-empty, is logged by
						// the caller.
						output = "Timed out at " + timeoutSeconds + " seconds waiting for " + exeName;
					}
				}
			}
			catch (Exception e)
			{
				// The tool name is added; the original error stays as InnerException for
				// PrintError.
				throw new Exception("An error occurred running " + exeName + ".", e);
			}
			finally
			{
				r.Close();
			}
			return cmdExited;
		}

		private string AddEscapeToUncPaths (string input)
		{
			if (settings.EscapeUncPaths)
			{
				// Add Extra escape before UNC Path if in string
				if(input != null && input[0]=='\\')
				{
					// A leading backslash is doubled, e.g. "\\srv\share\a.pdf" becomes
					// "\\\srv\share\a.pdf". Applied to -f, -jt and -log, not to -p.
					return "\\" + input;
				}
			}
			return input;
		}

		private static string PrintError (Exception e, string errStr)
		{
			if (e==null)
			{
				return errStr;
			}
			// Builds the message chain outer to inner, e.g. a null errStr with messages "A" then
			// "B" gives ":A:B".
			return PrintError (e.InnerException, errStr + ":" + e.Message);
		}

		private void WriteToLogFile(string message)
		{
			StreamWriter sw = StreamWriter.Null;

			try
			{
				if (message != null)
				{
					if (File.Exists (settings.LogFileFullPath))
					{
						FileInfo logFile = new FileInfo(settings.LogFileFullPath);
						// Rollover Logfile & Delete Older Logfile Older if too big
						if (logFile.Length > (settings.MaxLogFileSize * 1000))
						{
							// If old logfile exists, delete it before creating a new logfile
							if (File.Exists(settings.OldLogFileFullPath))
							{
								File.Delete(settings.OldLogFileFullPath);
								// Only one previous log is kept; each rollover discards the older
								// one.
								File.Move(settings.LogFileFullPath, settings.OldLogFileFullPath);
								sw = File.CreateText(settings.LogFileFullPath);
							}
							// No old logfile, create a new logfile
							else
							{
								File.Move(settings.LogFileFullPath, settings.OldLogFileFullPath);
								sw = File.CreateText(settings.LogFileFullPath);
							}
						}
						// Normal case, no logfile limits, keep appending to existing logfile
						else
						{
							sw = File.AppendText(settings.LogFileFullPath);
						}
					}
					// First Logfile - create new logfile
					else
					{
						sw = File.CreateText(settings.LogFileFullPath);
					}
					// Write the log message
					sw.WriteLine(DateTime.Now.ToShortDateString() + " " + 
						DateTime.Now.ToLongTimeString() + " " + message);
					sw.Flush();
				}
			}
			catch (Exception e)
			{
				// Logging errors propagate; from NewFileToProcess they reach OnChanged, which
				// records them in the Event Log.
				throw new Exception ("ERROR Writing Logfile: ", e);
			}
			finally
			{
				sw.Close();
			}
		}

		/// <summary>
		/// Moves the file into the processing folder so the hotfolder no longer holds it during
		/// submission, e.g. "job.jdf" becomes "job.&lt;guid&gt;.jdf" if that name is taken. With
		/// the flag off the original path is returned and cleanup acts on the file in place. Throws
		/// if the file is still absent after waiting.
		/// </summary>
		private string SecureFileForProcessing(string inputFile)
		{
			String securedFile = null;
			// Wait a second if the file has no reader (yet)
			if (!File.Exists(inputFile))
				WaitForFileInUse(inputFile);
			// If still no file, bail...
			if (!File.Exists(inputFile))
				throw new ApplicationException("Could not find file: " + inputFile, null);
			// If feature flag is false, don't secure file for processing
			if (!settings.SecureFilesDuringProcessing)
				return inputFile;

			// Securing file... start by assuming that the input path is the same
			securedFile = Path.Combine(settings.ProcessingFolderFullPath,
				Path.GetFileName(inputFile));
			// If the file already exists in the holding folder, rename the file
			if (File.Exists(securedFile)) 
				securedFile = settings.ProcessingFolderFullPath +
					Path.DirectorySeparatorChar + 
					Path.GetFileNameWithoutExtension(inputFile) +
					"." + System.Guid.NewGuid().ToString() +
					Path.GetExtension(inputFile);
			// Move the file and return its name
			File.Move(inputFile,securedFile);
			// Wait for the moved file to become available
			WaitForFileInUse(securedFile);
			return securedFile;
		}

		/// <summary>
		/// Name clashes in Processed or Rejected get a GUID before the extension, so nothing is
		/// overwritten. In bulk test mode the print file is left in place so it can be submitted
		/// again.
		/// </summary>
		private void CleanupFiles(bool success, string jdf, string pdl)
		{
			string newPath = null;
			// Job succeeded, move or delete as appropriate
			if (success)
			{
				// Job succeeded and do not store DELETE job
				if (settings.DeleteFilesAfterProcessing)
				{
					if(File.Exists(jdf))
						File.Delete(jdf);
					// Bypass in Bulk Test Mode
					if (!settings.BulkTestingFlag && File.Exists(pdl))
						File.Delete(pdl);
				}
				// Job succeeded and do store PROCESSED job
				else
				{
					// First check incoming JDF and move to Procssed folder 
					if (File.Exists(jdf))
					{
						newPath = settings.ProcessedFolderFullPath + 
							Path.DirectorySeparatorChar + Path.GetFileName(jdf);
						if (File.Exists(newPath))
						{
							// Rename name to avoid overwriting
							newPath = settings.ProcessedFolderFullPath + 
								Path.DirectorySeparatorChar +
								Path.GetFileNameWithoutExtension(jdf) +
								"." + System.Guid.NewGuid().ToString() +
								Path.GetExtension(jdf);
						}
						File.Move(jdf,newPath);
					}
					// Now check incoming PDF and move to Procssed folder 
					// (bypass in Bulk Test Mode)
					if (!settings.BulkTestingFlag && File.Exists(pdl))
					{
						newPath = settings.ProcessedFolderFullPath + 
							Path.DirectorySeparatorChar + Path.GetFileName(pdl);
						if (File.Exists(newPath))
						{
							// Rename name to avoid overwriting
							newPath = settings.ProcessedFolderFullPath + 
								Path.DirectorySeparatorChar +
								Path.GetFileNameWithoutExtension(pdl) +
								"." + System.Guid.NewGuid().ToString() +
								Path.GetExtension(pdl);
						}
						File.Move(pdl,newPath);
					}
				}
			}
			// Job failed, move to rejected folder or delete job as appropriate
			else
			{
				// Check if input JDF exists then reject it
				if(File.Exists(jdf))
				{
					// A failed JDF always goes to Rejected, even with DeleteFilesAfterProcessing;
					// only the print file may be deleted.
					newPath = settings.RejectFolderFullPath + 
						Path.DirectorySeparatorChar + Path.GetFileName(jdf);
					if (File.Exists(newPath))
					{
						// Rename name to avoid overwriting
						newPath = settings.RejectFolderFullPath + 
							Path.DirectorySeparatorChar +
							Path.GetFileNameWithoutExtension(jdf) +
							"." + System.Guid.NewGuid().ToString() +
							Path.GetExtension(jdf);
					}
					File.Move(jdf,newPath);
				}

				// Job failed and do not store REJECTED job, just delete PDF (bypass in bulk test mode)
				if (settings.DeleteFilesAfterProcessing)
				{
					if (!settings.BulkTestingFlag && File.Exists(pdl))
						File.Delete(pdl);
				}
				// Job failed, move incoming PDF to Rejected folder (bypass in bulk test mode)
				else if (!settings.BulkTestingFlag && File.Exists(pdl))
				{
					newPath = settings.RejectFolderFullPath + 
						Path.DirectorySeparatorChar + Path.GetFileName(pdl);
					if (File.Exists(newPath))
					{
						// Rename name to avoid overwriting
						newPath = settings.RejectFolderFullPath + 
							Path.DirectorySeparatorChar +
							Path.GetFileNameWithoutExtension(pdl) +
							"." + System.Guid.NewGuid().ToString() +
							Path.GetExtension(pdl);
					}
					File.Move(pdl,newPath);
				}
			}
		}
	}

	/// <summary>
	/// Holds settings as public fields; SetToDefaults then ReadIniFile fill them, and the accessors
	/// join folder names onto HotfolderLocation.
	/// </summary>
	[Serializable]
	public class PdpHotfolderIni
	{
		// P R I N E R G Y    D I G I T A L    P R I N T   H O T F O L D E R 

		// Required - Xerox FFPM command line tool {TransmitPrintJob.exe}
		public string FfpmCommand;

		// Required - Digital Print Hotfolder & named subfolders (JDF/PDF input, rejected JDF/PDF, JDF/PDF logs)
		public string HotfolderLocation;
		public string JdfInputFolder;
		public string JdfResultsFolder;
		public string PdlInputFolder;
		public string RejectFolder;
		public string ProcessedFolder;
		public string ProcessingFolder;  // (Processing is hidden during job run)
		public string LogFolder;

		// Optional - Log file settings (max log file size in kbytes)
		public string LogFile;
		public string OldLogFile;
		public int MaxLogFileSize;

		// Optional - Hotfolder Processing Delay in milliseconds
		public int HotfolderProcessingDelay;

		// Optional - FFPM Results filename
		public string FfpmResultsFile;

		// Optional - Override for input JDF file XML namespace (if not conformant to JDF 1.1 Specs)
		public string DefaultXmlNamespace;

		// Optional - true (default) deletes both JDF + PDF files after processing, false = moves them to Processed folder
		public bool DeleteFilesAfterProcessing;

		// Optional - Debug, true = keeps PDF files in place during bulk test process (for re-processing)
		public bool BulkTestingFlag;

		// Optional - Command Execution Timeout in seconds
		public int CommandTimeout;

		// Optional - Audit Period in seconds
		public int AuditPeriod;

		// Optional - Escape character causes WhenToProcess.exe to hang.
		// If your UNC Paths have embedded escape characters (e.g. "\"), please 
		// set this to false.
		public bool EscapeUncPaths;

		// Optional - Set to True to include the FFPM console in the logfile on a successful PDF parse.
		public bool CaptureFfpmConsole;

		// Optional - Set to True to move all JDF & PDF files to a Processing folder while the
		// JDF is being processed by FFPM Transmit to secure the input for the job submission
		public bool SecureFilesDuringProcessing;

		#region Public Accessor Methods
		/// <summary>
		/// Path.Combine drops HotfolderLocation when the folder name from the ini is absolute.
		/// </summary>
		public string JdfInputFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,JdfInputFolder);
			}
		}

		public string JdfResultsFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,JdfResultsFolder);
			}
		}

		public string PdlInputFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,PdlInputFolder);
			}
		}

		public string LogFolderFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,LogFolder);
			}
		}

		public string LogFileFullPath
		{
			get
			{
				return Path.Combine(LogFolderFullPath,LogFile);
			}
		}

		public string OldLogFileFullPath
		{
			get
			{
				return Path.Combine(LogFolderFullPath,OldLogFile);
			}
		}

		/// <summary>
		/// The results file sits in the Logs folder and is deleted before each job.
		/// </summary>
		public string FfpmResultsFullPath
		{
			get
			{
				return Path.Combine(LogFolderFullPath,FfpmResultsFile);
			}
		}

		public string RejectFolderFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,RejectFolder);
			}
		}

		public string ProcessedFolderFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,ProcessedFolder);
			}
		}
		public string ProcessingFolderFullPath
		{
			get
			{
				return Path.Combine(HotfolderLocation,ProcessingFolder);
			}
		}

		public void SetToDefaults()
		{
			// Replaced by the required ini value on every start, as is HotfolderLocation.
			this.FfpmCommand = @"C:\Program Files\XPPS\FreeFlow Print Manager Tool Suite 3.0.06\Print.exe";
			this.HotfolderLocation = @"D:\PDP_Hotfolders";
			this.JdfInputFolder = "JDF_Input";
			this.JdfResultsFolder = "JDF_Results";
			this.PdlInputFolder = "PDL_Input";
			this.RejectFolder = "Rejected";
			this.ProcessedFolder = "Processed";
			this.ProcessingFolder = "Processing";
			this.LogFolder = "Logs";
			this.LogFile = "PDP_Logfile.txt";
			this.OldLogFile = "PDP_Logfile.old.txt";
			// In kbytes: 50,000 bytes before rollover.
			this.MaxLogFileSize = 50;
			// Milliseconds per wait in WaitForFileInUse.
			this.HotfolderProcessingDelay = 500;
			this.FfpmResultsFile = "TransmitResults.log";
			this.DefaultXmlNamespace = @"http://www.CIP4.org/JDFSchema_1_1";
			this.DeleteFilesAfterProcessing = true;
			this.BulkTestingFlag = false;
			// Seconds: ten minutes per submission.
			this.CommandTimeout = 600;
			this.AuditPeriod = 60;
			this.EscapeUncPaths = true;
			this.CaptureFfpmConsole = false;
			this.SecureFilesDuringProcessing = true;
		}

		public void CreateDirectoriesIfNeeded()
		{
			// Create main hotfolder directory
			if(!Directory.Exists(HotfolderLocation))
				Directory.CreateDirectory(HotfolderLocation);
			// Create Output Folder for JDF and PDF Files
			if(!Directory.Exists(JdfInputFullPath))
				Directory.CreateDirectory(JdfInputFullPath);
			if(!Directory.Exists(PdlInputFullPath))
				Directory.CreateDirectory(PdlInputFullPath);
			// Create Rejected Folder on failures
			if(!Directory.Exists(RejectFolderFullPath))
				Directory.CreateDirectory(RejectFolderFullPath);
			// Create Logs Folder 
			if(!Directory.Exists(LogFolderFullPath))
				Directory.CreateDirectory(LogFolderFullPath);
			// If using file security feature, create Processing Folder for secure files
			if(SecureFilesDuringProcessing && !Directory.Exists(ProcessingFolderFullPath))
				Directory.CreateDirectory(ProcessingFolderFullPath);
			// Create folders for JDF & PDF input that were not deleted as appropriate
			if(!DeleteFilesAfterProcessing)
			{
				if(!Directory.Exists(ProcessedFolderFullPath))
					Directory.CreateDirectory(ProcessedFolderFullPath);
			}
		}

		public void ReadIniFile()
		{
			string results;
			int resultVal;

			// Obtain path to ini file (assume it is in the ./config directory)
			string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "setup.ini");
			// The ini is located from the executable's folder, not the current directory, which
			// for a service is usually not the install folder.
			if (!File.Exists(iniPath))
				throw(new Exception("Cannot find INI file"));
			// Pull relevant settings from the ini file if they exist
			
			results = readIniValue(iniPath,"PDP_Hotfolder","HotFolderPath");
			// HotFolderPath and XeroxFFPMPath are required and must already exist; all other keys
			// are optional.
			if (results == "")
				throw(new Exception("Cannot read Hotfolder Path from INI File"));
			if (!Directory.Exists(results))
				throw(new Exception("Hotfolder Path " + results + " from INI file not found"));
			this.HotfolderLocation = results;

			results = readIniValue(iniPath,"PDP_Hotfolder","XeroxFFPMPath");
			if (results == "")
				throw(new Exception("Cannot read FFPM Command from INI File"));
			if (!File.Exists(results))
				throw(new Exception("FFPM Command " + results + " from INI file not found"));
			this.FfpmCommand = results;
			
			results = readIniValue(iniPath,"PDP_Hotfolder","JdfInputFolder");
			if (results != "")
				this.JdfInputFolder = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","JdfResultsFolder");
			if (results != "")
				this.JdfResultsFolder = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","PdlInputFolder");
			if (results != "")
				this.PdlInputFolder = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","RejectFolder");
			if (results != "")
				this.RejectFolder = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","ProcessedFolder");
			if (results != "")
				this.ProcessedFolder = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","ProcessingFolder");
			if (results != "")
				this.ProcessingFolder = results;
			results =readIniValue(iniPath,"PDP_Hotfolder","LogFolder");
			if (results != "")
				this.LogFolder = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","LogFile");
			if (results != "")
				this.LogFile = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","OldLogFile");
			if (results != "")
				this.OldLogFile = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","MaxLogFileSize");
			if (results != "")
			{
				// Non-numeric values throw FormatException and stop the service from starting;
				// values <= 0 keep the default.
				resultVal= Convert.ToInt32(results);
				if (resultVal > 0)
					this.MaxLogFileSize = resultVal;
			}
			results = readIniValue(iniPath,
				"PDP_Hotfolder","HotfolderProcessingDelay");
			if (results != "")
			{
				resultVal= Convert.ToInt32(results);
				if (resultVal > 0)
					this.HotfolderProcessingDelay = resultVal;
			}
			results = readIniValue(iniPath,"PDP_Hotfolder","FfpmResultsFile");
			if (results != "")
				this.FfpmResultsFile = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","DefaultXmlNamespace");
			if (results != "")
				this.DefaultXmlNamespace = results;
			results = readIniValue(iniPath,"PDP_Hotfolder","DeleteFilesAfterProcessing");
			// Convert.ToBoolean accepts only "true" or "false" in any case; anything else throws.
			if (results != "")
				this.DeleteFilesAfterProcessing = Convert.ToBoolean(results);
			results = readIniValue(iniPath,"PDP_Hotfolder","BulkTestingFlag");
			if (results != "")
				this.BulkTestingFlag = Convert.ToBoolean(results);
			results = readIniValue(iniPath,"PDP_Hotfolder","CommandTimeout");
			if (results != "")
			{
				resultVal= Convert.ToInt32(results);
				if (resultVal > 0)
					this.CommandTimeout = resultVal;
			}
			results = readIniValue(iniPath,"PDP_Hotfolder","AuditPeriod");
			if (results != "")
			{
				resultVal= Convert.ToInt32(results);
				if (resultVal > 0)
					this.AuditPeriod = resultVal;
			}
			results = readIniValue(iniPath,"PDP_Hotfolder","EscapeUncPaths");
			if (results != "")
				this.EscapeUncPaths = Convert.ToBoolean(results);
			results = readIniValue(iniPath,"PDP_Hotfolder","CaptureFfpmConsole");
			if (results != "")
				this.CaptureFfpmConsole = Convert.ToBoolean(results);
			results = readIniValue(iniPath,
				"PDP_Hotfolder","SecureFilesDuringProcessing");
			if (results != "")
				this.SecureFilesDuringProcessing = Convert.ToBoolean(results);
		}
		#endregion

		#region Private Methods
		[System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
		private extern static int GetPrivateProfileString(string psSection, string psKey, string psDefault, byte[] psrReturn, int
			piBufferLen, string psFile);  
		/// <summary>
		/// The 255-byte buffer caps a value at 254 characters; longer values are truncated. A
		/// missing key returns "", which the caller treats as "keep the default".
		/// </summary>
		private static string readIniValue(string fileName, string section, string key)
		{
			byte[]  rb = new byte[255];
			System.Text.ASCIIEncoding e = new System.Text.ASCIIEncoding();
			int result;

			// Last parm is "filename of the private profile INI (.ini) file to search. If this parameter
			// does not contain a full path to the file, Windows searches for the file in the Windows 
			// directory." In our case, we are passing the name w/full path in the filename string
			result=GetPrivateProfileString(section, key, "", rb, rb.Length, fileName);
			// result counts the characters copied without the terminator, so unused buffer bytes
			// are not returned. ASCII decoding turns non-ASCII bytes into '?'.
			return e.GetString(rb, 0, result);
		}
		#endregion
	}

	/// <summary>
	/// Summary description for ProjectInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller ServiceInstaller;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The installer's ServiceName must equal the ServiceName set in PdpHotfolderService, and
		/// the service runs as LocalSystem.
		/// </summary>
		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.ServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// ServiceProcessInstaller
			// 
			this.ServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.ServiceProcessInstaller.Password = null;
			this.ServiceProcessInstaller.Username = null;
			// 
			// ServiceInstaller
			// 
			this.ServiceInstaller.DisplayName = "Prinergy Digital Print Hotfolder";
			this.ServiceInstaller.ServiceName = "Prinergy Digital Print Hotfolder";
			this.ServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.ServiceProcessInstaller,
																					  this.ServiceInstaller});
		}
		#endregion
	}
}
