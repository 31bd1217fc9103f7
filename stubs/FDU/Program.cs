/*
 *  Stand-in for FDU.exe, the helper that runs a program for fdpredeploy.
 *  The real FDU.exe (the elevated runner, "RMDU" in fdpredeploy's log) is another
 *  program that can't be had here. This one does only what call_RMDU needs:
 *  its one argument is the path of the xml that createXML writes,
 *   <runexe>
 *     <exepath>echo.exe</exepath>
 *     <parameter>&quot;aaa dd&quot;</parameter>
 *   </runexe>
 *  it starts exepath with parameter as its arguments, waits for it and exits with
 *  its exit code. An xml it can't read, or one without exepath, exits -1. No elevation.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace FDU
{
    class Program
    {
        public static void logIt(string text)
        {
            Console.WriteLine(string.Format("[FDU][{0}][{1}] --- {2}",DateTime.Now,Process.GetCurrentProcess().Id,text));
        }

        static int Main(string[] args)
        {
            int ret = -1;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(args[0]);
                XmlNode exeNode = doc.SelectSingleNode("/runexe/exepath");
                XmlNode paramNode = doc.SelectSingleNode("/runexe/parameter");
                if (exeNode != null && !string.IsNullOrEmpty(exeNode.InnerText))
                {
                    Process p1 = new Process();
                    p1.StartInfo.FileName = exeNode.InnerText;
                    p1.StartInfo.Arguments = paramNode == null ? string.Empty : paramNode.InnerText;
                    p1.StartInfo.UseShellExecute = false;
                    p1.Start();
                    p1.WaitForExit();
                    ret = p1.ExitCode;
                }
                else
                {
                    logIt("no exepath in the runexe xml");
                }
            }
            catch (Exception ee)
            {
                logIt(string.Format("FDU exception: {0}",ee.ToString()));
            }
            logIt(string.Format("FDU-- return: {0}",ret));
            return ret;
        }
    }
}
