/*
 * Switches a game install between its AOE content and TFE content, then launches age3y.exe from
 * the folder given by the registry's SetupPath value. startTFE and startTAD run the same checks:
 * the install path, two expansion keys and file integrity. They then size the work from
 * File_Management.xml, check free disk space and hand off to a chain of background threads; each
 * thread copies or deletes one group of files and starts the next step as its last act. The
 * threads share strAOEPath, lTotalSize and fSizeCurrentTotal and report progress to LaunchForm
 * through BeginInvoke. String flags TFEActive, Backup and TFEStarted under a LocalMachine key
 * record the installed content, whether an AOE backup exists and whether the user folder holds TFE
 * user files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using System.Windows.Forms;
using System.Xml.XPath;


namespace TFELauncher
{
	public class Checkup
	{
		/// <summary>
		/// Owning form; every status label, progress bar and error dialog goes through it, and
		/// ageExit reaches the main window through its m_TFEMain member.
		/// </summary>
		public LaunchForm formLaunch;
		/// <summary>
		/// Game install folder read from SetupPath by checkForAOE3; it is set again at the start of
		/// startTFE and startTAD and then read by every worker thread. Paths are built by appending
		/// to it directly, as in strAOEPath + "Backup\\".
		/// </summary>
		public string strAOEPath;
		/// <summary>
		/// Launcher folder with a trailing backslash; File_Management.xml is read from here, and
		/// the TFE files are copied from here into the game folder.
		/// </summary>
		string strTFEPath;

		/// <summary>
		/// These delegates marshal calls from worker threads to the UI thread; each matches the
		/// signature of the method that re-posts itself.
		/// </summary>
		private delegate void SetTextCallback(string text);
		private delegate void SetTextCallback2(string text);
        private delegate void SetExitCallback(object sender, System.EventArgs e);
		private delegate void SetProgressCallback(int progress);
        private delegate void SetProgressCallbackTotal();

        /// <summary>
        /// Bytes the whole switch is expected to process, set in startTFE or startTAD before the
        /// first worker starts; updateProgressTotal divides by it.
        /// </summary>
        private long lTotalSize;
        /// <summary>
        /// Bytes processed so far across all phases of one switch, reset to 0 before the first
        /// worker starts. Each worker starts the next thread as its last step, so the workers add
        /// to this one after another.
        /// </summary>
        private float fSizeCurrentTotal;


		public Checkup(LaunchForm launch)
		{
			formLaunch = launch;
			// Application.StartupPath has no trailing separator, so one is appended here for the
			// plain concatenations in getFileListFromXML and copyTo.
			strTFEPath = Application.StartupPath + "\\";
		}


		/// <summary>
		/// Start the old Age of Empires III with The Forgotten Empires content
		/// </summary>
		public void startTFE()
		{
			// Everything up to starting a worker thread runs on the caller's thread, and each
			// failed check returns before any file is changed.
			Debugger.Log("Preparing to start TFE");

			// checkForAOE3 has already shown its own message when the install is missing, so an
			// empty path only ends the start here.
			strAOEPath = checkForAOE3();

			if (strAOEPath == "")
				return;

            if (!checkForWarChiefs())
                return;

            if (!checkForAsianDynasties())
                return;

            // check for correct files
            try
            {
                // The integrity check may rewrite the registry flags, so the flags are read only
                // after this call. The message of a thrown exception is what the user sees.
                checkIntegrityForTFE();
            }
            catch (Exception ex)
            {
                formLaunch.showIntegrityError(ex);
                return;
            }

			RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("TELVALIN").OpenSubKey("TFE", true);

			// A TFEActive value of "0" means the game folder holds AOE content, so TFE must be
			// installed before launch; any other value launches the game at once.
			if (myReg.GetValue("TFEActive").ToString() == "0")
			{
				// there will be a backup and new TFE files needed
				long lSpaceRequired = 0;
                long lUserSpaceRequired = 0;
				// User data folder under Documents. It can sit on a different drive from the game,
				// which is why free space is checked per drive below.
				string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";


				// disk space check
                if (myReg.GetValue("Backup").ToString() == "0")
                {
                    // AOE files
                    lSpaceRequired += addToTotalSize("AOE_Files", strAOEPath);

                    // AOE user files
                    lUserSpaceRequired += addToTotalSize("User_Files", strUserPath);
                }

                // TFE files
                lSpaceRequired += addToTotalSize("TFE_Files", strTFEPath);

                // TFE user files saved by an earlier switch are restored to the user folder, so
                // their size counts against the user drive. Only existing files are listed, so
                // this adds nothing when nothing was saved.
                lUserSpaceRequired += addToTotalSize("User_Files", strAOEPath + "Backup\\UserFilesTFE\\");


                // Example with Backup "0": AOE files 2000 MB, user files 100 MB, TFE files 500 MB
                // and saved TFE user files 50 MB give 2500 MB and 150 MB. On one drive, a single
                // check needs more than 2650 MB free. Otherwise the game drive needs more than
                // 2500 MB and the user drive more than 150 MB. Either way lTotalSize becomes 2650
                // MB.
                if (Path.GetPathRoot(strAOEPath) == Path.GetPathRoot(strUserPath))
                {
                    lSpaceRequired += lUserSpaceRequired;
                    lTotalSize = lSpaceRequired;

                    // check for disc space on selected installation disk
                    if (!checkDiskSpace(strAOEPath, lSpaceRequired))
                        return;
                }
                else
                {
                    if (!checkDiskSpace(strAOEPath, lSpaceRequired))
                        return;

                    if (!checkDiskSpace(strUserPath, lUserSpaceRequired))
                        return;

                    lTotalSize = lSpaceRequired + lUserSpaceRequired;
                }

                // Reset before any worker starts so that the total bar begins at 0 for this
                // switch.
                fSizeCurrentTotal = 0;
				formLaunch.showThis();

				// With no backup, the chain is doBackupAOEFiles, doBackupAOEUserFiles,
				// doCopyTFEUserFiles, doCopyTFEFiles and then doStartTFE. When a backup already
				// exists, the AOE file copy is skipped and the chain starts at the user-file
				// backup.
				if (myReg.GetValue("Backup").ToString() == "0")
				{

					// check backup and start
					checkBackUp();
				}
				else
				{
                    Debugger.Log("Preparing backup of AOE user files");
					Thread newThread = new Thread(new ThreadStart(doBackupAOEUserFiles));
					newThread.Name = "checkup.doBackupAOEUserFiles";
					// A background thread does not keep the process alive if the launcher closes.
					newThread.IsBackground = true;
					newThread.Start();
				}
			}
			else
			{
				// TFE content is already in place, so the game launches without copying.
				doStartTFE();
			}
		}

        /// <summary>
        /// Byte total of the files that exist on disk for one File_Management.xml node under
        /// strPath; listed files that are absent add nothing.
        /// </summary>
        private long addToTotalSize(string strNode, string strPath)
        {
            List<string> files = getFileListFromXML(strNode, strPath);

            return getSizeFromList(files);
        }

        /// <summary>
        /// Runs at the end of doBackupAOEUserFiles on that worker's thread and starts the TFE
        /// user-file restore on a fresh thread.
        /// </summary>
        private void AOEBackupDone()
        {
            Debugger.Log("AOE backup done");

            updateLabelStatus("Copying TFE user files...");
            Debugger.Log("Preparing copy of TFE user files");
            Thread newThread = new Thread(new ThreadStart(doCopyTFEUserFiles));
            newThread.Name = "checkup.doCopyTFEUserFiles";
            newThread.IsBackground = true;
            newThread.Start();


        }


		/// <summary>
		/// Start copying of TFE files
		/// </summary>
		private void startCopyingTFEFiles()
		{
			// Called as the last step of doCopyTFEUserFiles; the TFE file copy then runs on its
			// own thread.
			Debugger.Log("Preparing copy of TFE files");
			updateLabelStatus("Copying TFE files...");

			Thread newThread = new Thread(new ThreadStart(doCopyTFEFiles));
			newThread.Name = "checkup.doCopyTFEFiles";
			newThread.IsBackground = true;
			newThread.Start();
		}



		/// <summary>
		/// Start AOE with TFE content
		/// </summary>
		private void doStartTFE()
		{
			// Reached from startTFE when TFE is already active, or from the end of doCopyTFEFiles
			// on a worker thread.
			formLaunch.hideThis();
			RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("TELVALIN", true).OpenSubKey("TFE", true);
			// TFEActive is written before the game starts, so it already describes the installed
			// content while the game runs; ageExit reads it to pick the label text.
			myReg.SetValue("TFEActive", "1", RegistryValueKind.String);
			Debugger.Log(">> TFE started");
			Process myProcess = new Process();
			ProcessStartInfo myProcessStartInfo = new ProcessStartInfo(strAOEPath + "\\age3y.exe");
            // Process.Exited fires only when EnableRaisingEvents is true, and without a
            // SynchronizingObject it is raised on a thread-pool thread, which is why ageExit
            // marshals itself.
            myProcess.EnableRaisingEvents = true;
			myProcess.StartInfo = myProcessStartInfo;
			myProcess.Exited += new EventHandler(ageExit);
			myProcess.Start();

        }

		/// <summary>
		/// Start the old Age of Empires III
		/// </summary>
		public void startTAD()
		{
			// Mirror of startTFE for switching back: the same checks run, then TFE content is
			// removed and the AOE backup is restored by a chain of worker threads.
			Debugger.Log("Preparing to start TAD");

			strAOEPath = checkForAOE3();

            RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("TELVALIN").OpenSubKey("TFE", true);

            string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";


			if (strAOEPath == "")
				return;

            if (!checkForWarChiefs())
                return;

            if (!checkForAsianDynasties())
                return;

			
            // check for correct files
            try
            {
                checkIntegrityForTAD();
            }
            catch (Exception ex)
            {
                formLaunch.showIntegrityError(ex);
                return;
            }


			// When TFEActive is "1", the chain is doDeleteTFEFiles, doBackupTFEUserFiles,
			// doDeleteTFEUserFiles, doCopyAOEFiles and then doStartTAD. Any other value means the
			// game folder already holds AOE content and the game launches directly.
			if (myReg.GetValue("TFEActive").ToString() == "1")
			{

				// there will be a backup and new TFE files needed
				long lSpaceRequired = 0;
                long lUserSpaceRequired = 0;


				// disk space check
				lUserSpaceRequired += addToTotalSize("User_Files", strUserPath);
						
				// backup of AOE files and user files...
				lSpaceRequired += addToTotalSize("AOE_Files", strAOEPath + "Backup\\");

                // do not copy TFE files that are deleted anyway
				lSpaceRequired -= addToTotalSize("TFE_Files", strAOEPath);

                // Example: user files 100 MB, backed-up AOE files 2000 MB and installed TFE files
                // 500 MB give 1500 MB for the game drive, because deleting the TFE files frees
                // their space first. On one drive the check needs more than 1600 MB free, and
                // lTotalSize is 1600 MB.
                if (Path.GetPathRoot(strAOEPath) == Path.GetPathRoot(strUserPath))
                {
                    lSpaceRequired += lUserSpaceRequired;
                    lTotalSize = lSpaceRequired;

                    // check for disc space on selected installation disk
                    if (!checkDiskSpace(strAOEPath, lSpaceRequired))
                        return;
                }
                else
                {
                    if (!checkDiskSpace(strAOEPath, lSpaceRequired))
                        return;

                    if (!checkDiskSpace(strUserPath, lUserSpaceRequired))
                        return;

                    // when tfe files are installed these will be copied before
                    long lSpaceToCopy = addToTotalSize("TFE_Files", strAOEPath);
                    // Example on separate drives: after 1500 MB and 100 MB pass their checks, 2 ×
                    // 500 MB is added, so lTotalSize becomes 2500 + 100 = 2600 MB. This affects
                    // only the progress total, because the disk checks have already run.
                    lSpaceToCopy *= 2;

                    lSpaceRequired += lSpaceToCopy;
                    lTotalSize = lSpaceRequired + lUserSpaceRequired;
                }

                // Reset so that the total bar starts from 0 for this switch.
                fSizeCurrentTotal = 0;
				formLaunch.showThis();
				updateLabelStatus("Deleting TFE files...");
				Debugger.Log("Preparing delete of TFE files");
				Thread newThread = new Thread(new ThreadStart(doDeleteTFEFiles));
				newThread.Name = "checkup.doDeleteTFEFiles";
				newThread.IsBackground = true;
				newThread.Start();

			}
			else
			{
				doStartTAD();
			}
		}

		/// <summary>
		/// Runs at the end of doDeleteTFEFiles on its worker thread and hands the user-file save to
		/// a new thread.
		/// </summary>
		private void TFEDeleted()
		{
			updateLabelStatus("Saving TFE user files...");
			Debugger.Log("Preparing backup of TFE user files");
			Thread newThread = new Thread(new ThreadStart(doBackupTFEUserFiles));
			newThread.Name = "checkup.doBackupTFEUserFiles";
			newThread.IsBackground = true;
			newThread.Start();

		}
		/// <summary>
		/// Runs at the end of doBackupTFEUserFiles, whether that method saved files or skipped the
		/// save, and then starts removing the user files.
		/// </summary>
		private void TFESaved()
		{
			updateLabelStatus("Deleting TFE user files...");
			Debugger.Log("Preparing delete of TFE user files");
			Thread newThread = new Thread(new ThreadStart(doDeleteTFEUserFiles));
			newThread.Name = "checkup.doDeleteTFEUserFiles";
			newThread.IsBackground = true;
			newThread.Start();

		}

		/// <summary>
		/// delete TFE user files
		/// </summary>
		private void doDeleteTFEUserFiles()
		{
			// Clears every listed user file from the Documents folder so that doCopyAOEFiles
			// restores into a folder without TFE data. A failed delete shows the error and ends
			// the chain, so the game is not launched.
			string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";

			// get file list
			List<string> lFiles = getFileListFromXML("User_Files", strUserPath);

			//calc size
            float lTotalSizeFiles = getSizeFromList(lFiles);
            float lCurrentSizeTotal = 0;
            float fProgress;

			foreach (string strFile in lFiles)
			{
				try
				{
					// File.Delete fails on read-only files, so the attributes are cleared first.
					// Sizes are read before the delete because FileInfo.Length throws once the
					// file is gone.
					File.SetAttributes(strFile, FileAttributes.Normal);
                    lCurrentSizeTotal += getSize(strFile);
                    fSizeCurrentTotal += getSize(strFile);
                    // Example: after 300 of 1200 listed bytes, fProgress is 0.25 and the phase bar
                    // shows 25.
                    fProgress = lCurrentSizeTotal / lTotalSizeFiles;
                    updateLabel(strFile);
                    updateProgressTotal();
                    updateProgress(Convert.ToInt32(fProgress * 100));
                    File.Delete(strFile);
				}
				catch (Exception ex)
				{
					Debugger.LogError("TFE User Files delete",ex);
					formLaunch.showDeleteError(ex);
					return;
				}
			}
			

			// Reached only after every listed file was deleted.
			Debugger.Log("Delete of TFE user files complete");
			updateLabelStatus("Copying AOE files...");			
			Debugger.Log("Preparing copy of AOE files");
			Thread newThread = new Thread(new ThreadStart(doCopyAOEFiles));
            newThread.Name = "checkup.doCopyAOEFiles";
            newThread.IsBackground = true;
            newThread.Start();


		}




		/// <summary>
		/// Reached from startTAD when TFE is inactive, or from the end of doCopyAOEFiles on a
		/// worker thread. It clears TFEActive before launching the same executable as doStartTFE,
		/// and ageExit reports the mode when the game exits.
		/// </summary>
		private void doStartTAD()
		{

			formLaunch.hideThis();
			RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("TELVALIN", true).OpenSubKey("TFE", true);
			myReg.SetValue("TFEActive", "0", RegistryValueKind.String);
			Debugger.Log(">> TAD started"); 
			Process myProcess = new Process();
			ProcessStartInfo myProcessStartInfo = new ProcessStartInfo(strAOEPath + "\\age3y.exe");
            myProcess.EnableRaisingEvents = true;
			myProcess.StartInfo = myProcessStartInfo;
			myProcess.Exited += new EventHandler(ageExit);
			myProcess.Start();
		}

		/// <summary>
		/// The first call arrives off the UI thread and re-posts itself to m_TFEMain's thread with
		/// BeginInvoke; the posted call then takes the else branch and does the UI work.
		/// </summary>
		void ageExit(object sender, EventArgs e)
		{
			if (formLaunch.m_TFEMain.InvokeRequired)
            {
                SetExitCallback d = new SetExitCallback(ageExit);
                formLaunch.m_TFEMain.BeginInvoke(d, new object[] { sender, e });
            }
            else
            {
                formLaunch.m_TFEMain.WindowState = FormWindowState.Normal;                
                formLaunch.m_TFEMain.m_bLaunched = false;
                // Opened without write access, since only TFEActive is read; the value written by
                // doStartTFE or doStartTAD decides the label text.
                RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("TELVALIN").OpenSubKey("TFE");

                if (myReg.GetValue("TFEActive").ToString() == "0")
                {
                    formLaunch.m_TFEMain.LaActivated.Text = "TFE 1.32 inactive!";
                    Debugger.Log("<< TAD closed");
                }
                else
                {
                    formLaunch.m_TFEMain.LaActivated.Text = "TFE 1.32 active!";
                    Debugger.Log("<< TFE closed");
                }

			}
			
		}
		

		/// <summary>
		/// Check registry for existing AOE 3 installation
		/// </summary>
		/// <returns>Path to AOE folder</returns>
		private string checkForAOE3()
		{
			
			// REGISTRY
			try
			{
                // RegistryKey.OpenSubKey returns null for a missing key, so a missing key or
                // SetupPath value surfaces as a NullReferenceException somewhere in this chain and
                // is caught below.
                RegistryKey myReg;
                // The 64-bit branch reads the same path under Wow6432Node, the node Windows uses
                // for 32-bit programs' entries on 64-bit systems.
                if (Wow.Is64BitOperatingSystem)
                    myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Wow6432Node").OpenSubKey("Microsoft").OpenSubKey("Microsoft Games").OpenSubKey("Age of Empires 3").OpenSubKey("1.0");
                else
				    myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Microsoft Games").OpenSubKey("Age of Empires 3").OpenSubKey("1.0");
				string strPath = myReg.GetValue("SetupPath").ToString();
				Debugger.Log("AOE Path: " + strPath);
                return strPath;
			}
			catch (NullReferenceException ex)
			{
                formLaunch.showAOEMissing();
                Debugger.LogError("AOEMissing", ex);
			}
			// An empty string is the "not found" result that startTFE and startTAD test for.
			return "";
		}

        /// <summary>
        /// Tests only that the key path opens; no value is read. A missing key in the middle of the
        /// chain makes the next OpenSubKey call throw NullReferenceException, which is reported as
        /// a missing expansion.
        /// </summary>
        private bool checkForWarChiefs()
        {
            try
            {
                if (Wow.Is64BitOperatingSystem)
                    Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Wow6432Node").OpenSubKey("Microsoft").OpenSubKey("Microsoft Games").OpenSubKey("Age of Empires 3 Expansion Pack").OpenSubKey("1.0");
                else
                    Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Microsoft Games").OpenSubKey("Age of Empires 3 Expansion Pack").OpenSubKey("1.0");
                return true;
            }
            catch (NullReferenceException ex)
            {
                formLaunch.showWCMissing();
                Debugger.LogError("WCMissing", ex);
                return false;
            }
        }

        /// <summary>
        /// Same test as checkForWarChiefs for the second expansion's key, with its own message.
        /// </summary>
        private bool checkForAsianDynasties()
        {
            try
            {
                if (Wow.Is64BitOperatingSystem)
                    Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Wow6432Node").OpenSubKey("Microsoft").OpenSubKey("Microsoft Games").OpenSubKey("Age of Empires 3 Expansion Pack 2").OpenSubKey("1.0");
                else
                    Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Microsoft Games").OpenSubKey("Age of Empires 3 Expansion Pack 2").OpenSubKey("1.0");
                return true;
            }
            catch (NullReferenceException ex)
            {
                formLaunch.showADMissing();
                Debugger.LogError("ADMissing", ex);
                return false;
            }
        }

        /// <summary>
        /// The parameter strAOEPath hides the field of that name, and this method is also called
        /// with the user folder. The drive is found by comparing Path.GetPathRoot with
        /// DriveInfo.Name, both of the form "C:\\". If no drive matches, free space stays 0 and the
        /// check fails.
        /// </summary>
        private bool checkDiskSpace(string strAOEPath, long lSpaceRequired)
        {
            string strAOEDisk = Path.GetPathRoot(strAOEPath);
            long lFreeSpace = 0;
            DriveInfo[] myDrives = DriveInfo.GetDrives();
            foreach (DriveInfo ChkDisk in myDrives)
            {
                if (strAOEDisk == ChkDisk.Name)
                {
                    lFreeSpace = ChkDisk.TotalFreeSpace;
                }
            }
            // Equal counts as too little: 500 bytes free against 500 required shows the message
            // and returns false.
            if (lFreeSpace <= lSpaceRequired)
            {
                formLaunch.showNotEnoughSpace(lFreeSpace, lSpaceRequired, strAOEDisk);
                Debugger.Log("DiscSpace: " + lFreeSpace.ToString() + " of " + lSpaceRequired.ToString());
                return false;
            }
            else
            {
                return true;
            }

        }


		/// <summary>
		/// Starts the full AOE backup; startTFE calls it only when Backup is "0".
		/// </summary>
		private void checkBackUp()
		{
			updateLabelStatus("Backup of AOE files...");
			Debugger.Log("Preparing backup of AOE files");


			Thread newThread = new Thread(new ThreadStart(doBackupAOEFiles));
			newThread.Name = "checkup.doBackupAOEFiles";
			newThread.IsBackground = true;
			newThread.Start();
		}


		/// <summary>
		/// Do backup for AOE files
		/// </summary>
		public void doBackupAOEFiles()
		{
			// for updating the registry
			RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("TELVALIN").OpenSubKey("TFE", true);

			// get file list
			List<string> lFilesAOE = getFileListFromXML("AOE_Files", strAOEPath);

			//calc size
            float lTotalSizeFiles = getSizeFromList(lFilesAOE);
            float lCurrentSizeTotal = 0;
            float fProgress;

			foreach (string strFile in lFilesAOE)
			{
				try
				{
                    // Each file keeps its relative path, so a file under strAOEPath lands at the
                    // same sub-path under strAOEPath\\Backup\\. copyTo has already shown the
                    // error, so a failure just ends the chain here.
                    copyTo(strFile, strAOEPath + "Backup\\", strAOEPath);
                }
                catch (Exception)
				{
					
					return;
				}

                // getSize reads the source file, which still exists after the copy.
                lCurrentSizeTotal += getSize(strFile);
                fSizeCurrentTotal += getSize(strFile);

                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

                
				updateLabel(strFile);
                updateProgressTotal();
                updateProgress(Convert.ToInt32(fProgress * 100));

			}
            Debugger.Log("Backup of AOE files complete");
            Debugger.Log("Preparing backup of AOE user files");
            // The user-file backup runs inline on this thread, and its end starts the next thread.
            // The Backup flag is therefore written only after that hand-off has happened.
            doBackupAOEUserFiles();
			myReg.SetValue("Backup", "1", RegistryValueKind.String);
			
		}

		/// <summary>
		/// only AOE user files
		/// </summary>
		private void doBackupAOEUserFiles()
		{
			// Copies the listed user files into strAOEPath\\Backup\\UserFiles\\, where
			// doCopyAOEFiles later restores them from. It is reached either inline from
			// doBackupAOEFiles or as its own thread when a backup already exists.
			string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";

			// get file list
			List<string> lUserFiles = getFileListFromXML("User_Files", strUserPath);

			//calc size
            float lTotalSizeFiles = getSizeFromList(lUserFiles);
            float lCurrentSizeTotal = 0;
            float fProgress;

			foreach (string strFile in lUserFiles)
			{
				try
				{
                    copyTo(strFile, strAOEPath + "Backup\\UserFiles\\", strUserPath);
                }
				catch (Exception)
				{
					
					return;
				}

                lCurrentSizeTotal += getSize(strFile);
                fSizeCurrentTotal += getSize(strFile);
                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

				

                updateLabel(strFile);
                updateProgressTotal();
                updateProgress(Convert.ToInt32(fProgress * 100));

			}
			
			// Reached only when every file was copied; a failed copy returned above, and no TFE
			// step follows it.
			AOEBackupDone();

		}

        /// <summary>
        /// Backup TFE user files => save
        /// </summary>
        private void doBackupTFEUserFiles()
        {
            RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("TELVALIN", true).OpenSubKey("TFE", true);

            // A TFEStarted value of "1" means the user folder holds TFE user files. They are saved
            // to Backup\\UserFilesTFE\\ so that the next startTFE can restore them; otherwise the
            // save is skipped and the chain goes straight on.
            if (myReg.GetValue("TFEStarted").ToString() == "1")
            {

                string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";

                // get file list
                List<string> lUserFiles = getFileListFromXML("User_Files", strUserPath);

                //calc size
                float lTotalSizeFiles = getSizeFromList(lUserFiles);
                float lCurrentSizeTotal = 0;
                float fProgress;

                foreach (string strFile in lUserFiles)
                {
                    try
                    {
                        copyTo(strFile, strAOEPath + "Backup\\UserFilesTFE\\", strUserPath);
                    }
                    catch (Exception)
                    {

                        return;
                    }

                    lCurrentSizeTotal += getSize(strFile);
                    fSizeCurrentTotal += getSize(strFile);
                    fProgress = lCurrentSizeTotal / lTotalSizeFiles;

                    updateLabel(strFile);
                    updateProgressTotal();
                    updateProgress(Convert.ToInt32(fProgress * 100));
                    
                }
                Debugger.Log("Backup of TFE user files complete");
            }
            // Reached after a full save or a skipped one; a failed copy returned earlier.
            TFESaved();
        }

        /// <summary>
        /// Copy the saved TFE user files back to the user folder and start copying the TFE files
        /// </summary>
        private void doCopyTFEUserFiles()
        {
            // Restores the TFE user files saved by doBackupTFEUserFiles. When none were saved, the
            // list is empty and only the flag is set.
            string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";

            // get file list
            List<string> lUserFiles = getFileListFromXML("User_Files", strAOEPath + "\\Backup\\UserFilesTFE\\");

            //calc size
            float lTotalSizeFiles = getSizeFromList(lUserFiles);
            float lCurrentSizeTotal = 0;
            float fProgress;

            // copy files to documents
            foreach (string strFile in lUserFiles)
            {
                try
                {
                    // copyTo removes the strParent text from each source path and appends the rest
                    // to strUserPath, so strParent has to match the text that was used to build
                    // the listed paths.
                    copyTo(strFile, strUserPath, strAOEPath + "\\Backup\\UserFilesTFE");
                }
                catch (Exception)
                {

                    return;
                }
                lCurrentSizeTotal += getSize(strFile);
                fSizeCurrentTotal += getSize(strFile);

                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

                updateLabel(strFile);
                updateProgressTotal();
                updateProgress(Convert.ToInt32(fProgress * 100));
            }

            RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("TELVALIN", true).OpenSubKey("TFE", true);
            // TFEStarted is set only after all files were copied; it marks the user folder as
            // holding TFE user files for doBackupTFEUserFiles.
            myReg.SetValue("TFEStarted", "1", RegistryValueKind.String);
            Debugger.Log("Copy of TFE user files complete");
            startCopyingTFEFiles();
        }

		/// <summary>
		/// Worker threads may not touch controls, so the call is posted to the form's thread with
		/// BeginInvoke, which returns without waiting; on the UI thread the text is set directly.
		/// </summary>
		private void updateLabel(string text)
		{
			if (formLaunch.labelData.InvokeRequired)
			{
				SetTextCallback d = new SetTextCallback(updateLabel);
				formLaunch.BeginInvoke(d, new object[] { text });
			}
			else
			{
				formLaunch.labelData.Text = text;
			}

		}

		/// <summary>
		/// Same pattern as updateLabel, applied to the status line that names the current phase.
		/// </summary>
		private void updateLabelStatus(string text)
		{
			if (formLaunch.labelStatus.InvokeRequired)
			{
				SetTextCallback2 d = new SetTextCallback2(updateLabelStatus);
				formLaunch.BeginInvoke(d, new object[] { text });
			}
			else
			{
				formLaunch.labelStatus.Text = text;
			}
		}


		/// <summary>
		/// The value comes from a per-phase fraction times 100; for example, 0.25 gives 25. Posted
		/// calls run in order on the UI thread.
		/// </summary>
		private void updateProgress(int progress)
		{
			if (formLaunch.progressBar.InvokeRequired)
			{
				SetProgressCallback d = new SetProgressCallback(updateProgress);
				formLaunch.BeginInvoke(d, new object[] { progress });
			}
			else
			{
				formLaunch.progressBar.Value = progress;
			}
		}

        /// <summary>
        /// Takes no argument: the share is computed from the shared fields when the posted call
        /// runs. Example: 250 of 1000 bytes gives 25.
        /// </summary>
        private void updateProgressTotal()
        {
            if (formLaunch.progressBarTotal.InvokeRequired)
            {
                SetProgressCallbackTotal d = new SetProgressCallbackTotal(updateProgressTotal);
                formLaunch.BeginInvoke(d);
            }
            else
            {
                // The value must be 0–100 or the ProgressBar throws. The running sums are
                // estimates that can pass lTotalSize, so the share is kept within that range.
                formLaunch.progressBarTotal.Value = Convert.ToInt32(Math.Max(0, Math.Min(100, fSizeCurrentTotal / lTotalSize * 100)));
            }
        }

		/// <summary>
		/// Start copying TFE files
		/// </summary>
		private void doCopyTFEFiles()
		{

			// get file list
			List<string> lFiles = getFileListFromXML("TFE_Files", strTFEPath);

			//calc size
            float lTotalSizeFiles = getSizeFromList(lFiles);
            float lCurrentSizeTotal = 0;
            float fProgress;

			foreach (string strFile in lFiles)
			{
				try
				{
					// Copies from the launcher folder into the game folder under the same relative
					// paths, overwriting files whose AOE versions are already in Backup.
					copyTo(strFile, strAOEPath, strTFEPath);
				}
				catch (Exception)
				{
					return;
				}
				lCurrentSizeTotal += getSize(strFile);
                fSizeCurrentTotal += getSize(strFile);
                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

                updateLabel(strFile);
                updateProgressTotal();

                updateProgress(Convert.ToInt32(fProgress * 100));
              

			}
            Debugger.Log("Copy of TFE files complete");
			// Launches on this worker thread once every file was copied.
			doStartTFE();
		}



		/// <summary>
		/// Start deleting the TFE files
		/// </summary>
		public void doDeleteTFEFiles()
		{
			// get file list
			List<string> lFiles = getFileListFromXML("TFE_Files", strAOEPath);

			//calc size
            float lTotalSizeFiles = getSizeFromList(lFiles);
            float lCurrentSizeTotal = 0;
            float fProgress;

			foreach (string strFile in lFiles)
			{
                // Sizes are taken before the delete, because FileInfo.Length throws once the file
                // is gone.
                lCurrentSizeTotal += getSize(strFile);
                fSizeCurrentTotal += getSize(strFile);

				try
				{
                    // File.Delete fails on read-only files, so the attributes are cleared first.
                    File.SetAttributes(strFile, FileAttributes.Normal);
                    
					updateLabel(strFile);
                    File.Delete(strFile);
				}
				catch (Exception ex)
				{
					Debugger.LogError("TFE Files delete",ex);
					formLaunch.showDeleteError(ex);
					return;
				}


                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

                updateProgress(Convert.ToInt32(fProgress * 100));
                updateProgressTotal();

			}
            Debugger.Log("Delete of TFE files complete");
			// Reached only when every listed TFE file was deleted.
			TFEDeleted();
		}

		/// <summary>
		/// Start copying AOE files
		/// </summary>
		public void doCopyAOEFiles()
		{
			string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";

			// get file list
			List<string> lUserFiles = getFileListFromXML("User_Files", strAOEPath + "\\Backup\\UserFiles\\");
            // Both lists are built from the backup folders, so only files that were actually
            // backed up are restored.
            List<string> lFilesAOE = getFileListFromXML("AOE_Files", strAOEPath + "\\Backup\\");

			//calc size
            float lTotalSizeFiles = getSizeFromList(lFilesAOE);

            // The phase bar covers both loops. Example: 2000 MB of game files and 100 MB of user
            // files make 2100 MB, and the bar reads about 95 after the first loop.
            lTotalSizeFiles += getSizeFromList(lUserFiles);

            float lCurrentSizeTotal = 0;
            float fProgress;

			foreach (string strFile in lFilesAOE)
			{
				try
				{
                    // Restores each backed-up file to its original relative path in the game
                    // folder.
                    copyTo(strFile, strAOEPath, strAOEPath + "\\Backup");
				}
				catch (Exception)
				{
					return;
				}
				

                lCurrentSizeTotal += getSize(strFile);
                fSizeCurrentTotal += getSize(strFile);
                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

                updateLabel(strFile);
                updateProgressTotal();
                updateProgress(Convert.ToInt32(fProgress * 100));

			}
            Debugger.Log("Copy of AOE files complete");

			foreach (string strFile in lUserFiles)
			{
				try
				{
                    // User files go back to the Documents folder under their relative paths.
                    copyTo(strFile, strUserPath, strAOEPath + "\\Backup\\UserFiles");
                }
				catch (Exception)
				{
					return;
				}
				
				lCurrentSizeTotal += getSize(strFile);
                fProgress = lCurrentSizeTotal / lTotalSizeFiles;

				updateLabel(strFile);
				updateProgress(Convert.ToInt32(fProgress * 100));
                updateProgressTotal();

			}
            Debugger.Log("Copy of AOE user files complete");
			// Launches on this worker thread after both loops have finished.
			doStartTAD();
		}




        /// <summary>
        /// Returns a list of files which are part of a subfolder node
        /// </summary>
        /// <param name="strNode">Root node in File_Management.xml</param>
        /// <param name="strPath">Folder which contains the subfolders to scan</param>
        /// <returns>A list of every single existing file</returns>
        public List<string> getFileListFromXML(string strNode, string strPath)
        {            

            // File_Management.xml is loaded from the launcher folder on every call.
            // MoveToFollowing moves to the first element named strNode in document order, and that
            // element's directory and file children are resolved against strPath.
            XPathDocument xmlDoc = new XPathDocument(strTFEPath + "File_Management.xml");
            XPathNavigator navigator = xmlDoc.CreateNavigator();
            navigator.MoveToRoot();
            List<string> files = new List<string>();
			navigator.MoveToFollowing(strNode, "");
            getFilesFromFolders(files, navigator, strPath);

            // Holds only paths that existed when they were listed, and is empty when none did.
            return files;

        }

        /// <summary>
        /// Sums FileInfo.Length over the paths; FileInfo.Length throws FileNotFoundException for a
        /// path that no longer exists.
        /// </summary>
        private long getSizeFromList(List<string> list)
        {
            long size = 0;
            foreach (string file in list)
            {
                FileInfo thisFile = new FileInfo(file);
                size += thisFile.Length;
            }
            return size;
        }

        /// <summary>
        /// Called once per counter in the worker loops, so each file's size is read twice.
        /// </summary>
        private long getSize(string file)
        {
            FileInfo thisFile = new FileInfo(file);
            return thisFile.Length;
        }

        /// <summary>
        /// Read all files of sub directories into a filelist
        /// </summary>
        /// <param name="list">filelist</param>
        /// <param name="navigator">xml reader</param>
        /// <param name="strFolder">Start Folder</param>
        private void getFilesFromFolders(List<string> list, XPathNavigator navigator, string strFolder)
        {
            // Each directory child's path attribute is appended to strFolder by plain
            // concatenation. Missing folders are skipped; a present folder contributes every file
            // beneath it.
            XPathNodeIterator folders = navigator.SelectChildren("directory", "");
            while (folders.MoveNext())
            {
                string strFolderName = folders.Current.GetAttribute("path", "");
                if (!Directory.Exists(strFolder + strFolderName))
                {
                    continue;
                }
                getFilesFromSubFolders(strFolder + strFolderName, list);
            }
            // Each file child is added only if it exists. Example: strFolder C:\\Game\\ and path
            // data\\x.xml add C:\\Game\\data\\x.xml.
            XPathNodeIterator files = navigator.SelectChildren("file", "");
            while (files.MoveNext())
            {
                string strFile = files.Current.GetAttribute("path", "");
                if (!File.Exists(strFolder + strFile))
                {
                    continue;
                }
                list.Add(strFolder + strFile);
            }     
        }

        /// <summary>
        /// Read all files from a given sub directory into a filelist
        /// </summary>
        /// <param name="strFolder">sub directory</param>
        /// <param name="files">files</param>
        private void getFilesFromSubFolders(string strFolder, List<string> files)
        {
            // Get all entries in this folder
            string[] Entries = Directory.GetFileSystemEntries(strFolder);
            // Walks the tree depth-first, adding files as they are met and recursing into
            // subfolders, so the list never holds folder paths.
            foreach (string Entry in Entries)
            {
                // Is this entry a directory?
                if (!Directory.Exists(Entry))
                {
                    files.Add(Entry);
                    continue;
                }
                getFilesFromSubFolders(Entry, files);
            }
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing parent of the path it is given, so the
        /// single pushed folder yields the full path.
        /// </summary>
        private void createDirectories(string strFolder)
        {
            Stack<string> strPaths = new Stack<string>();
            strPaths.Push(strFolder);
            while (!Directory.Exists(strFolder))
            {
                int index = strFolder.LastIndexOf(Path.DirectorySeparatorChar);
                strFolder = strFolder.Substring(0, index);
            }
            foreach (string strPath in strPaths)
            {
                Directory.CreateDirectory(strPath);
            }
        }



		/// <summary>
		/// copies file to user path
		/// </summary>
		/// <param name="strFile">file to copy</param>
		/// <param name="strPath">destination path</param>
		public void copyTo(string strFile, string strPath, string strParent)
		{
			try
			{
                // Example: strFile C:\\TFE\\data\\a.xml, strParent C:\\TFE\\ and strPath
                // D:\\Game\\ give the remainder data\\a.xml and the target D:\\Game\\data\\a.xml.
                string strDestinationPath = strFile.Replace(strParent, "");
                string strDestinationFile = strPath + strDestinationPath;

                FileInfo oInfo = new FileInfo(strDestinationFile);
                string strDestFolder = oInfo.DirectoryName;

                if (!Directory.Exists(strDestFolder))
                {
                    // create the full path!
                    createDirectories(strDestFolder);
                }
                // File.Copy with overwrite fails on a read-only target, so the target's attributes
                // are cleared first.
                if (File.Exists(strDestinationFile))
                {
                    File.SetAttributes(strDestinationFile, FileAttributes.Normal);
                }
				File.Copy(strFile, strDestinationFile, true);
                // The copy keeps the source's attributes; clearing them lets later overwrites and
                // deletes of this file succeed.
                File.SetAttributes(strDestinationFile, FileAttributes.Normal);
            }
			catch (Exception ex)
			{
                // The error is shown here and then rethrown, so the caller's loop returns and the
                // thread chain ends.
                formLaunch.showCopyError(ex);
				throw ex;
			}

		}

        private void checkIntegrityForTFE()
        {

            // Reconciles the three registry flags with marker files on disk before any sizing or
            // copying. strAOEPath must already have been set by checkForAOE3.
            updateLabelStatus("Checking file integrity...");
            Debugger.Log("Checking file integrity...");
            RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("TELVALIN", true).OpenSubKey("TFE", true);
            string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";
            // If Backup is flagged but the marker file is missing from Backup\\, the flag is
            // cleared so that startTFE makes a fresh backup.
            if (myReg.GetValue("Backup").ToString() == "1")
            {
                if (!File.Exists(strAOEPath + "Backup\\avi\\logosy.bik"))
                {
                    Debugger.Log("integrity check TFE - no backup found");
                    myReg.SetValue("Backup", "0", RegistryValueKind.String);
                }
            }
            // If TFE is flagged active but either marker is missing, TFEActive and TFEStarted are
            // both cleared, so TFE is installed again from scratch.
            if (myReg.GetValue("TFEActive").ToString() == "1")
            {
                if (!File.Exists(strAOEPath + "sound\\Gedudel.wav") || !File.Exists(strUserPath + "Data\\tfe.txt"))
                {
                    Debugger.Log("integrity check TFE - tfe files not found");
                    myReg.SetValue("TFEActive", "0", RegistryValueKind.String);
                    myReg.SetValue("TFEStarted", "0", RegistryValueKind.String);
                }
            }
            // If TFE is inactive and there is no backup, TFE markers still on disk would be saved
            // into the backup as AOE files, so the switch is refused with a message for the user.
            if (myReg.GetValue("TFEActive").ToString() == "0")
            {
                if (myReg.GetValue("Backup").ToString() == "0")
                {
                    if (File.Exists(strAOEPath + "sound\\Gedudel.wav"))
                    {
                        throw new Exception("Integrity check for TAD files failed, can't create proper backup. Please reinstall the game and clear your " + strUserPath + " Folder!");
                    }
                    else if (File.Exists(strUserPath + "Data\\tfe.txt"))
                    {
                        throw new Exception("Integrity check for TAD user files failed, can't create proper backup. Please clear your " + strUserPath + " Folder!");
                    }
                }
            }



        }


        private void checkIntegrityForTAD()
        {
            
            // Same reconciliation as checkIntegrityForTFE, for the switch back to AOE content.
            updateLabelStatus("Checking file integrity...");
            Debugger.Log("Checking file integrity...");
            RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("TELVALIN", true).OpenSubKey("TFE", true);
            string strUserPath = SpecialDirectories.MyDocuments + "\\My Games\\Age of Empires 3\\";
            if (myReg.GetValue("Backup").ToString() == "1")
            {
                if (!File.Exists(strAOEPath + "Backup\\avi\\logosy.bik"))
                {
                    Debugger.Log("integrity check TAD - no backup found");
                    myReg.SetValue("Backup", "0", RegistryValueKind.String);
                }
                // A backup that contains the TFE sound marker cannot restore AOE content, so the
                // switch is refused.
                if (File.Exists(strAOEPath + "Backup\\sound\\Gedudel.wav"))
                {
                    throw new Exception("Integrity check for backup failed. Please reinstall the game and clear your " + strUserPath + " Folder!");
                }
            }
            // If TFE is flagged inactive but its markers are found, TFEActive is corrected to "1"
            // so that the TFE files get removed. TFEStarted follows whether the user-folder marker
            // exists.
            if (myReg.GetValue("TFEActive").ToString() == "0")
            {
                if ((File.Exists(strAOEPath + "sound\\Gedudel.wav")) || (File.Exists(strUserPath + "Data\\tfe.txt")))
                {
                    Debugger.Log("integrity check TAD - TFE files found");

                    if (File.Exists(strUserPath + "Data\\tfe.txt"))
                    {
                        myReg.SetValue("TFEStarted", "1", RegistryValueKind.String);
                    }
                    else
                    {
                        myReg.SetValue("TFEStarted", "0", RegistryValueKind.String);
                    }
                    myReg.SetValue("TFEActive", "1", RegistryValueKind.String);
                }
            }
            // TFE active with no backup leaves nothing to restore, so the switch is refused.
            if (myReg.GetValue("Backup").ToString() == "0" && myReg.GetValue("TFEActive").ToString() == "1")
            {
                throw new Exception("Integrity check for TAD failed and no backup was found. Please reinstall the game and clear your " + strUserPath + " Folder!");
            }
        }


        /// <summary>
        /// Copy complete directories
        /// </summary>
        /// <param name="strPathIn"></param>
        /// <param name="strPathOut"></param>
		private void copyDirectory(string strPathIn, string strPathOut)
		{
			// Recursively copies a folder tree, doing nothing when the source folder is missing.
			if (!Directory.Exists(strPathIn))
				return;

			if (!Directory.Exists(strPathOut))
			{
				Directory.CreateDirectory(strPathOut);
			}

			string[] strEntries = Directory.GetFileSystemEntries(strPathIn);


			string strFile;

			foreach (string strEntry in strEntries)
			{
				if (Directory.Exists(strEntry))
				{
					// The entry is a directory
					copyDirectory(strEntry, strPathOut + Path.GetFileName(strEntry));
				}
				else
				{
					// file
					strFile = strPathOut + Path.GetFileName(strEntry);
                    // As in copyTo, read-only attributes are cleared on the target before the copy
                    // and again after it.
                    if (File.Exists(strFile))
                        File.SetAttributes(strFile, FileAttributes.Normal);

					File.Copy(strEntry, strFile, true);
                    File.SetAttributes(strFile, FileAttributes.Normal);
				}
			}
		}





	}
}
