/*
 * Collects the program files and path files one program depends on, and turns local paths into
 * relative ones. GetAllSubprograms starts from one absolute program file and recursively follows
 * each Sub element's File attribute. Each reference is resolved against the directory of the file
 * that contains it. Path and PointSequence elements add path files but are not followed further.
 * Both results go into shared sets of backslash paths, and these sets also stop repeated or
 * circular sub-program references from being visited twice. The Translate and MakeRelative methods
 * then turn absolute local paths into forward-slash paths relative to the programs base directory
 * or a given folder.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace RobotControl.Programs
{
    public class ProgramHelper
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tries three rules in order: strip PathSingleton's ProgramsBaseDir; else strip baseDir;
        /// else return the bare file name for a rooted path, or the path unchanged otherwise. The
        /// prefix matching is case-sensitive. Example: with baseDir "C:\Prog" and localFile
        /// "C:\Prog\sub\a.xml" (not under ProgramsBaseDir), the result is "sub/a.xml"; "D:\x\b.xml"
        /// gives "b.xml".
        /// </summary>
        public static string TranslateToRemoteProgramFileName(string baseDir, string localFile)
        {
            // Both inputs are switched to forward slashes first, so backslash and slash spellings
            // of the same path compare equal.
            baseDir = baseDir.Replace('\\', '/');
            localFile = localFile.Replace('\\', '/');

            if ((baseDir.Length > 0) && (!baseDir.EndsWith("/")))
            {
                baseDir = baseDir + "/";
            }
            // ProgramsBaseDir takes priority, so a file under it always maps relative to it, even
            // when a different baseDir is passed.
            string programsBaseDir = PathSingleton.Instance.ProgramsBaseDir.Replace('\\', '/') + "/";
            if (localFile.StartsWith(programsBaseDir))
            {
                return localFile.Substring(programsBaseDir.Length);
            }
            // The length check keeps a localFile equal to baseDir itself from mapping to an empty
            // name; such a file falls through to the rules below.
            if ((baseDir.Length > 0) && (localFile.StartsWith(baseDir)) && (localFile.Length > baseDir.Length))
            {
                int offset = baseDir.Length;
                if (baseDir[baseDir.Length - 1] != '/')
                {
                    offset++;
                }
                return localFile.Substring(offset);
            }
            else
            {
                // Outside both directories a rooted path keeps only its file name, so two files
                // with the same name in different folders map to the same remote name.
                if (Path.IsPathRooted(localFile))
                {
                    return Path.GetFileName(localFile);
                }
                else
                {
                    return localFile;
                }
            }
        }

        public static Dictionary<string, string> TranslateToRemoteProgramFileNames(string baseDir, HashSet<string> localProgramFiles)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (string localFile in localProgramFiles)
            {
                // Keys come from a HashSet, so Add never sees a duplicate key; two keys may still
                // share the same remote value.
                dict.Add(localFile, TranslateToRemoteProgramFileName(baseDir, localFile));
            }
            return dict;
        }

        /// <summary>
        /// Returns all program files, that are needed to run the given program file
        /// </summary>
        /// <param name="programFileAbsolute"></param>
        /// <param name="subPrograms">the sub program file names (also absolute)</param>
        /// <param name="pathFiles">the path files (also absolute)</param>
        public static void GetAllSubprograms(string programFileAbsolute, out HashSet<string> subPrograms, out HashSet<string> pathFiles)
        {
            // Each call starts with fresh sets. The root file itself is not added to subPrograms;
            // only the files it references are.
            subPrograms = new HashSet<string>();
            pathFiles = new HashSet<string>();
            GetAllSubprogramsInternal(programFileAbsolute, ref subPrograms, ref pathFiles);
        }

        /// <summary>
        /// Adds each new sub-program to the set before recursing into it. This keeps a file that
        /// includes itself, or a cycle such as A to B to A, from recursing forever.
        /// </summary>
        private static void GetAllSubprogramsInternal(string programFileAbsolute, ref HashSet<string> subPrograms, ref HashSet<string> pathFiles)
        {
            string baseDir = Path.GetDirectoryName(programFileAbsolute);
            HashSet<string> subFiles, newPathFiles;

            GetSubprogramNames(programFileAbsolute, out subFiles, out newPathFiles);
            foreach (string newPath in newPathFiles)
            {
                string absPath = Path.Combine(baseDir, newPath);
                // Path.Combine("C:\Prog", "sub/a.xml") gives "C:\Prog\sub/a.xml". Switching to
                // backslashes turns it into "C:\Prog\sub\a.xml", so both spellings become one
                // entry.
                absPath = absPath.Replace('/', '\\');
                if (!pathFiles.Contains(absPath))
                {
                    pathFiles.Add(absPath);
                }
            }
            foreach (string subFile in subFiles)
            {
                string absSub = Path.Combine(baseDir, subFile);
                absSub = absSub.Replace('/', '\\');
                if (!subPrograms.Contains(absSub))
                {
                    subPrograms.Add(absSub);
                    // The recursion uses the sub-program's own path, so that file's references are
                    // resolved against its own directory.
                    GetAllSubprogramsInternal(absSub, ref subPrograms, ref pathFiles);
                }
            }
        }

        /// <summary>
        /// get all sub program    file names relative to the program directory
        /// </summary>
        /// <param name="programFileAbsolute"></param>
        /// <param name="subPrograms"></param>
        public static void GetSubprogramNames(string programFileAbsolute, out HashSet<string> subPrograms, out HashSet<string> pathFiles)
        {
            subPrograms = new HashSet<string>();
            pathFiles = new HashSet<string>();
            // A missing file yields two empty sets without any log entry.
            if (File.Exists(programFileAbsolute))
            {
                string content = File.ReadAllText(programFileAbsolute);
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(content);
                    // Every Program element is searched, but only its direct children are checked;
                    // a Sub nested deeper inside another element is not found.
                    XmlNodeList nodes = doc.GetElementsByTagName("Program");

                    if (nodes == null)
                    {
                        return;
                    }

                    foreach (XmlNode n in nodes)
                    {
                        foreach (XmlNode nc in n.ChildNodes)
                        {
                            XmlElement el = nc as XmlElement;
                            if (el != null)
                            {
                                if (el.Name == "Sub")
                                {
                                    string programFile = el.Attributes["File"]?.Value;

                                    // A Sub without File is logged as an error and skipped. A Path
                                    // or PointSequence without File is skipped silently.
                                    if (string.IsNullOrEmpty(programFile))
                                    {
                                        log.ErrorFormat("Could not read sub program command in program file '{0}', no 'File' attribute", programFileAbsolute);
                                    }
                                    else
                                    {
                                        // The name is kept exactly as written, relative to this
                                        // file's directory; the recursive caller resolves it.
                                        subPrograms.Add(programFile);
                                    }
                                }
                                else if (el.Name == "Path" || el.Name == "PointSequence")
                                {
                                    string programFile = el.Attributes["File"]?.Value;

                                    if (!string.IsNullOrEmpty(programFile))
                                    {
                                        pathFiles.Add(programFile);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Malformed XML is logged; the sets keep only what was collected before the
                    // failure.
                    log.ErrorFormat("Could not get subprograms from program file '{0}': {1}", programFileAbsolute, ex.Message);
                }
            }
        }

        /// <summary>
        /// Makes all given program file names relative
        /// </summary>
        /// <param name="absolutePrograms"></param>
        /// <returns>all file names, relative to "Data/Programs"</returns>
        public static HashSet<string> MakeProgramFilesRelative(HashSet<string> absolutePrograms, string relativeTo = "Data/Programs/")
        {
            // Files outside relativeTo are logged and left out, so the result can be smaller than
            // the input. Entries that become equal after conversion merge into one.
            HashSet<string> list = new HashSet<string>();
            foreach (string absFile in absolutePrograms)
            {
                try
                {
                    list.Add(MakeProgramFileRelative(absFile, relativeTo));
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not make program file path of '{0}' relative: {1}. Skipping this file.", absFile, ex.Message, relativeTo);
                }
            }
            return list;
        }

        /// <summary>
        /// Looks for the first occurrence of relativeTo anywhere in the path, not only at its
        /// start. Example: "C:\app\Data\Programs\sub\a.xml" becomes "sub/a.xml". An empty
        /// relativeTo returns the input unchanged, backslashes included. A path that lacks
        /// relativeTo throws ArgumentException.
        /// </summary>
        public static string MakeProgramFileRelative(string absoluteProgramFile, string relativeTo = "Data/Programs/")
        {
            if (string.IsNullOrEmpty(relativeTo))
            {
                return absoluteProgramFile;
            }

            // Both sides are normalized to forward slashes with a trailing slash, so
            // "Data\Programs" matches "Data/Programs/" in the path.
            relativeTo = relativeTo.Replace("\\", "/");
            if (!relativeTo.EndsWith("/"))
            {
                relativeTo += "/";
            }
            absoluteProgramFile = absoluteProgramFile.Replace('\\', '/');

            int i = absoluteProgramFile.IndexOf(relativeTo);
            if (i >= 0)
            {
                string relFile = absoluteProgramFile.Substring(i + relativeTo.Length);
                return relFile;
            }

            throw new ArgumentException("The given program file name '" + absoluteProgramFile + "' is not in '" + relativeTo + "'");
        }
    }
}
