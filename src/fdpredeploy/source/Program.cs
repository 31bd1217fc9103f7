/*
 * Runs a list of programs named in the hydra\predeploy.xml file under the folder held in the
 * APSTHOME environment variable. Main expands that variable into g_homePath, trims the log and
 * calls doPreDeploy, which reads each item and launches it directly through runEXE when the
 * process is an Administrator, or otherwise through call_RMDU. call_RMDU first writes the command
 * into a temporary XML file with createXML and then starts FDU.exe on that file. logIt is used by
 * every step, and g_homePath must be set before doPreDeploy or call_RMDU run, because both build
 * paths from it.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Xml;

namespace fdpredeploy
{
    class Program
    {
        /// <summary>
        /// Expanded value of %APSTHOME%; while it is empty, logIt writes only to Trace and not to
        /// the log file.
        /// </summary>
        private static string g_homePath = "";
        /// <summary>
        /// Path of fdpredeploy.log, set by logIt on every call that finds g_homePath non-empty;
        /// Main's size check reads it.
        /// </summary>
        private static string g_logPath = ""; 
        /// <summary>
        /// Writes one line to Trace and, once g_homePath is set, appends it to fdpredeploy.log in
        /// that folder, with the time and process id, e.g. "[fdpredeploy][&lt;now&gt;][1234] ---
        /// text". With bOutputConsole the plain text also goes to the console; with bNewLine two
        /// blank lines are put before the line. Any exception is swallowed, so logging never stops
        /// the caller.
        /// </summary>
        public static void logIt(string text,bool bOutputConsole = false,bool bNewLine = false)
        {
            try
            {
                if(bOutputConsole)
                {
                    Console.WriteLine(text);
                }

                DateTime now = DateTime.Now;
                string txt = string.Format("[fdpredeploy][{0}][{1}] --- {2}",now,Process.GetCurrentProcess().Id,text);
                if(bNewLine)
                {
                    txt = "\r\n\r\n" + txt;
                }

                Trace.WriteLine(txt);

                if(!string.IsNullOrEmpty(g_homePath))
                {
                    // Recomputed on every call, so g_logPath follows the current g_homePath.
                    g_logPath = Path.Combine(g_homePath, "fdpredeploy.log");
                    if(!File.Exists(g_logPath))
                    {
                        FileStream fs1 = new FileStream(g_logPath, System.IO.FileMode.CreateNew);
                        fs1.Close();
                        fs1.Dispose();
                    }
                    // The file is opened, written and closed once per message, so each line is on
                    // disk before the call returns.
                    StreamWriter sw = new StreamWriter(new FileStream(g_logPath,System.IO.FileMode.Append),System.Text.Encoding.Default);
                    sw.Write(txt + "\r\n");
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch(Exception)
            {
                
            }
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role; any
        /// failure counts as not an administrator. doPreDeploy calls it once per item, so the
        /// result is logged each time.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            bool ret;
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                ret = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ee)
            {
                logIt("[exception]current user is not administrator " + ee.ToString(), false, false);
                ret = false;
            }
            catch (Exception ex)
            {
                logIt("[exception]current user is not administrator " + ex.ToString(), false, false);
                ret = false;
            }
            logIt(string.Format("current user is administrator [{0}]",ret?"true":"false"),false,false);
            return ret;
        }
        /// <summary>
        /// Starts exeFilename hidden with args. It waits and returns the exit code only when wait
        /// equals "true" in any case, e.g. "TRUE"; otherwise, or on any exception, it returns -1.
        /// checkerror appears only in the log.
        /// </summary>
        public static int runEXE(string exeFilename, string args, string workDir, string wait , string checkerror)
        {
            int ret = -1;
            try
            {
                logIt(string.Format("runEXE++ exe: {0} args: {1} workDir: {2} wait: {3} checkerror: {4}",exeFilename,args,workDir,wait,checkerror)
                    ,false,false);

                Process p1 = new Process();
                p1.StartInfo.FileName = exeFilename;
                p1.StartInfo.Arguments = args;
                p1.StartInfo.CreateNoWindow = true;
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p1.StartInfo.UseShellExecute = false;                

                // A workDir that is empty or does not exist is ignored, so the child keeps the
                // default working directory.
                if(Directory.Exists(workDir))
                {
                    p1.StartInfo.WorkingDirectory = workDir;
                }
                
                p1.Start();
                
                if(string.Compare(wait,"true",true) == 0)
                {
                    p1.WaitForExit();
                    ret = p1.ExitCode;
                }
            }
            catch(Exception ee)
            {
                logIt(string.Format("runEXE exception: {0}",ee.ToString()),false,false);
            }
            logIt(string.Format("runEXE-- return: {0}",ret),false,false);
            return ret;
        }

        /*
         *   <runexe>
         *     <exepath>echo.exe</exepath>
         *     <parameter>&quot;aaa dd&quot;</parameter>
         *   </runexe>          
        */
        public static string createXML(string exePath,string param)
        {                
            string ret = string.Empty;

            try
            {
                XmlDocument doc = new XmlDocument();  
                ret = Path.GetTempFileName();

                XmlNode n1 = doc.CreateNode(XmlNodeType.Element,"runexe",null);
                doc.AppendChild(n1);

                XmlNode n2 = doc.CreateNode(XmlNodeType.Element,"exepath",null);
                n2.InnerText = exePath;
                n1.AppendChild(n2);

                XmlNode n3 = doc.CreateNode(XmlNodeType.Element,"parameter",null);
                n3.InnerText = param;
                n1.AppendChild(n3);

                logIt("twLauncher will save runxml to " + ret,false,false);
                doc.Save(ret);
            }
            catch (Exception ee)
            {
                logIt("createXML exception " + ee.ToString(), false, false);
            }

            logIt(string.Format("parameter for RDU: {0}", ret), false, false);

            return ret;            
        }

        /// <summary>
        /// Runs a program through FDU.exe in g_homePath instead of directly: the command is written
        /// by createXML and FDU.exe gets the quoted XML path as its only argument. Like runEXE, it
        /// returns FDU.exe's exit code only when wait is "true" in any case, and -1 otherwise, when
        /// a file is missing or on an exception.
        /// </summary>
        public static int call_RMDU(string exeFilename, string args, string workDir, string wait, string checkerror)
        {
            logIt(string.Format("fdpredeploy call_RMDU ++ exePath={0} args={1} workDir={2} wait={3}", exeFilename, args, workDir, wait), false, false);
            int ret = -1;
            try
            {
                Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
                string xmlPath = createXML(exeFilename, args);
                string strRDU = Path.Combine(g_homePath, "FDU.exe");
                // An empty path from a failed createXML fails File.Exists here, so FDU.exe is not
                // started.
                if(File.Exists(xmlPath) && File.Exists(strRDU))
                {
                    ProcessStartInfo runRdu = new ProcessStartInfo();
                    runRdu.FileName     = strRDU;
                    runRdu.Arguments    = string.Format("\"{0}\"",xmlPath);
                    runRdu.WindowStyle  = ProcessWindowStyle.Hidden;
                    runRdu.CreateNoWindow = true;
                    Process rdu = Process.Start(runRdu);
                    if( string.Compare(wait,"true",true) == 0 )
                    {   //need wait
                        rdu.WaitForExit();
                        ret = rdu.ExitCode;
                    }
                }
                else
                {
                    logIt(string.Format("xmlpath {0} or RMDU {1} is not exist",xmlPath,strRDU), false, false);
                }
            }
            catch (System.Exception ee)
            {
                ret = -1;
                logIt("fdpredeploy call RMDU exception " + ee.ToString(), false, false);
            }
            logIt(string.Format("fdpredeploy call_RMDU -- return: {0}", ret), false, false);
            return ret;
        }
        
        /// <summary>
        /// Parses homePath\hydra\predeploy.xml and processes every item element under
        /// /predeploy/runExe in document order. It returns 0 once that node is found, whatever the
        /// items do; it returns -1 when the file, the root element or the node is missing, or when
        /// loading throws. Exit codes from the items are not used.
        /// </summary>
        public static int doPreDeploy(string homePath)
        {
            int ret = -1;
            try
            {
                logIt("doPreDeploy++",false,false);
                string xmlPath = Path.Combine(homePath, "hydra", "predeploy.xml");
                logIt(string.Format("start parse xml: {0}",xmlPath),false,false);
                if (File.Exists(xmlPath))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlPath);
                    if (xmlDoc.DocumentElement != null)
                    {
                        //  parse node <runExe>
                        XmlNode runExeNode = xmlDoc.SelectSingleNode("/predeploy/runExe");
                        if (runExeNode != null)
                        {
                            //  parse item one by one
                            foreach (XmlNode item in runExeNode.SelectNodes("item"))
                            {
                                //  cmd/param/wait/checkerr/path/display
                                string exe  = item.Attributes["cmd"]        == null ? string.Empty : item.Attributes["cmd"].Value;
                                logIt(string.Format("cmd:{0}", exe), false, false);

                                string args = item.Attributes["param"]      == null ? string.Empty : item.Attributes["param"].Value;
                                logIt(string.Format("args:{0}", args), false, false);

                                string wait = item.Attributes["wait"]       == null ? string.Empty : item.Attributes["wait"].Value;
                                logIt(string.Format("wait:{0}", wait), false, false);
                                
                                string chkErr = item.Attributes["checkerror"] == null ? string.Empty : item.Attributes["checkerror"].Value;
                                logIt(string.Format("checkerror:{0}", chkErr), false, false);

                                string path = item.Attributes["path"]       == null ? string.Empty : item.Attributes["path"].Value;
                                logIt(string.Format("ENVpath:{0}", path), false, false);

                                string runfolder = item.Attributes["runfolder"] == null ? string.Empty : item.Attributes["runfolder"].Value;
                                logIt(string.Format("run folder:{0}", runfolder), false, false);

                                string displayOnUi = item.Attributes["display"] == null ? string.Empty : item.Attributes["display"].Value;
                                logIt(string.Format("display:{0}", displayOnUi), false, false);

                                // Only cmd has environment variables expanded; param and path are
                                // used as written.
                                exe         = Environment.ExpandEnvironmentVariables(exe);
                                logIt(string.Format("exe:{0}", exe), false, false);

                                // An item whose expanded cmd is not an existing file is skipped
                                // with a log line.
                                if ( File.Exists(exe) )
                                {
                                    if(!string.IsNullOrEmpty(runfolder))
                                    {
                                        //new path to run
                                        string newPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                        // E.g. runfolder "tools" and cmd "C:\x\a.exe" give
                                        // CommonApplicationData\tools\a.exe as the new path.
                                        newPath = Path.Combine(newPath,runfolder);
                                        newPath = Path.Combine(newPath,Path.GetFileName(exe));

                                        try
                                        {
                                            // If the copy throws, exe keeps its original path and
                                            // that file is run instead.
                                            File.Copy(exe,newPath,true); //overwrite always
                                            exe = newPath;
                                        }
                                        catch(Exception e1)
                                        {
                                            logIt(string.Format("copy file exception. err: {0}",e1.ToString()),false,false);
                                        }

                                        logIt(string.Format("new exe:{0}",exe), false, false);
                                    }
                                    
                                    //  run the exe
                                    if (IsUserAdministrator())
                                    {   

                                        // The path attribute is passed as the working directory,
                                        // and runEXE ignores it unless the folder exists.
                                        int nRes = runEXE(exe, args, path, wait, chkErr);
                                    }
                                    else
                                    {
                                        logIt(string.Format("current user is NOT admin, will RMSDU do it"),false,false);
                                        // Non-administrator runs are handed to FDU.exe through
                                        // call_RMDU with the same arguments.
                                        int nRes = call_RMDU(exe, args, path, wait, chkErr);
                                    }
                                }
                                else
                                {
                                    logIt(string.Format("{0} is not exist", exe), false, false);
                                }
                            }

                            ret = 0;
                        }
                        else
                        {
                            logIt("do not find the node runExe", false, false);
                        }
                    }
                    else
                    {
                        logIt("load predeployXml failure", false, false);
                    }
                }
                else
                {
                    logIt("predeployXml file is not exist", false, false);
                }
            }
            catch (System.Exception ee)
            {
                logIt(string.Format("doPreDeploy exception: {0}", ee.ToString()), false, false);
            }

            logIt(string.Format("doPreDeploy-- return: {0}", ret), false, false);
            
            return ret;
        }

        /// <summary>
        /// Sets g_homePath, trims the log if it has grown too large, then runs doPreDeploy. The
        /// result of doPreDeploy is discarded, so -1 is returned only when an exception reaches the
        /// outer catch.
        /// </summary>
        static int Main(string[] args)
        {
            int ret = -1;
            try
            {
                logIt("fdpredeploy++",false,false);

                g_homePath = System.Environment.ExpandEnvironmentVariables("%APSTHOME%");
                // This second call runs after g_homePath is set, so it assigns g_logPath and
                // writes the first line to the file, which the size check below relies on.
                logIt("fdpredeploy++",false,false);

                //max log file size 30M
                try
                {
                    FileInfo fi = new FileInfo(g_logPath);
                    // The limit is 30 * 1024 * 1024 = 31,457,280 bytes. A missing file or empty
                    // g_logPath throws here and is logged by the catch.
                    if (fi.Length > (30 * 1024 * 1024))
                    {
                        logIt("file size too big, delete it");
                        // After the delete, the next logIt call creates a fresh file.
                        File.Delete(g_logPath);
                    }
                    else
                    {
                        logIt("log file size is ok");
                    }
                }
                catch (Exception e10)
                {
                    logIt(string.Format("check log file size exception: {0}",e10.ToString()));
                }
                
                //  do run the commander
                if( !string.IsNullOrEmpty(g_homePath) )
                {
                    // doPreDeploy builds its XML path from this folder, and call_RMDU looks for
                    // FDU.exe there.
                    ret = doPreDeploy(g_homePath);
                }
                else
                {
                    logIt("[ERROR] get APST home path is empty",false,false);
                    ret = -1;
                }
                ret = 0;    //always return 0 for UCD first stage deploy
            }
            catch (System.Exception ee)
            {
                ret = -1;
                logIt(string.Format("fdpredeploy exception: {0}",ee.ToString()),false,false);
            }
            logIt(string.Format("fdpredeploy-- return: {0}",ret),false,false);
            return ret;
        }        
    }
}
