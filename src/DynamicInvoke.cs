/*
 * Loads an assembly from a file path or from the global assembly cache, resolves a type and then a
 * field, property, method or constructor on it by name, and uses it through reflection, returning
 * null on any failure. Invoke drives the whole path. It reads a registry debug switch once, turns
 * args into a parameter array, and then checks static Hashtables that cache loaded assemblies,
 * resolved types, member infos and created instances, so repeated calls with the same keys skip
 * the lookups. GetGacFile is the helper that finds an assembly file under the cache folders, and
 * Cleanup drops one cached instance. Every access to these tables is made while holding a lock on
 * the table itself.
 */
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ProductConfig
{
    /// <summary>
    /// Use this class to invoked any CLR 2.0 assembly methods
    /// </summary>
    public class DynamicInvoke
    {

        /// <summary>
        /// This function gets the full path of a supplied assembly name (including the .dll extention)
        /// </summary>
        /// <param name="assemblyName">Full assembly name to search for</param>
        /// <returns>String containing the full path and name of the assembly</returns>
        private static string GetGacFile(string assemblyName, string gacFolder = "GAC_MSIL", bool notUseLatestVersion = false)
        {
            // Empty string is the not-found result; Invoke compares against string.Empty to decide
            // whether to try the next cache folder.
            string gacFile = string.Empty;
            try
            {
                // The lowercased name is also used to build the returned file name, so the
                // returned path carries the lowercase form.
                assemblyName = assemblyName.ToLower();

                // GACFromMicrosoftNET picks between the two cache layouts, rooted at the system
                // drive; for example a system directory of C:\Windows\System32 with GAC_MSIL gives
                // C:\Windows\assembly\GAC_MSIL\ before the name is appended.
                string strPath = (GACFromMicrosoftNET) ? Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\Microsoft.NET\assembly\" + gacFolder + @"\" : Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\assembly\" + gacFolder + @"\";
                strPath += assemblyName;

                string[] folders = null;
                // folders stays null when no folder carries the name, which triggers the retry
                // below.
                if (Directory.Exists(strPath)) folders = Directory.GetDirectories(strPath);
                if (folders == null)
                {
                    // The retry strips the extension, so "util.dll" is looked up as the folder
                    // "util"; if that folder is missing too, GetDirectories throws and the catch
                    // returns an empty string.
                    if (assemblyName.EndsWith(".dll") || assemblyName.EndsWith(".exe"))
                    {
                        assemblyName = assemblyName.Substring(0, assemblyName.LastIndexOf("."));
                        strPath = (GACFromMicrosoftNET) ? Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\Microsoft.NET\assembly\" + gacFolder + @"\" : Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\assembly\" + gacFolder + @"\";
                        strPath += assemblyName;
                        folders = Directory.GetDirectories(strPath);
                    }
                }
                if (folders != null)
                {
                    Version highestVersion = new Version("0.0.0.0");
                    for (int i = 0; i < folders.Length; i++)
                    {
                        string[] files = Directory.GetFiles(folders[i]);

                        // Version folders holding no files are skipped and cannot be chosen.
                        if (files.Length == 0) continue;

                        // strFolder is the last path segment, the version folder name that is
                        // parsed below.
                        string strFolder = folders[i].Substring(folders[i].LastIndexOf(@"\") + 1);
                        // With notUseLatestVersion set, no versions are compared: the first
                        // non-empty folder in enumeration order decides, trying .dll before .exe,
                        // and the method returns empty if neither file is there.
                        if (notUseLatestVersion)
                        {
                            gacFile = strPath + @"\" + strFolder + @"\" + assemblyName + ".dll";
                            if (File.Exists(gacFile))
                            {
                                return gacFile;
                            }
                            gacFile = strPath + @"\" + strFolder + @"\" + assemblyName + ".exe";
                            if (File.Exists(gacFile))
                            {
                                return gacFile;
                            }
                            if (!File.Exists(gacFile)) gacFile = string.Empty;
                            return gacFile;

                        }
                        Version folderVersion = (GACFromMicrosoftNET) ? new Version(strFolder.Substring(strFolder.IndexOf('_') + 1, (strFolder.IndexOf("__")) - (strFolder.IndexOf('_') + 1))) : new Version(strFolder.Substring(0, strFolder.IndexOf("_")));
                        // Only a strictly higher version replaces the current choice, so among
                        // equal versions the first folder enumerated is kept.
                        if (folderVersion > highestVersion)
                        {
                            highestVersion = folderVersion;
                            gacFile = strPath + @"\" + strFolder + @"\" + assemblyName + ".dll";

                            if (!File.Exists(gacFile))
                            {
                                gacFile = strPath + @"\" + strFolder + @"\" + assemblyName + ".exe";
                            }
                            // If the highest version folder has neither a .dll nor an .exe,
                            // gacFile becomes empty even when a lower version folder had the file,
                            // because highestVersion has already moved up.
                            if (!File.Exists(gacFile)) gacFile = string.Empty;
                        }
                        folderVersion = null;
                    }
                    highestVersion = null;
                }
            }
            catch (Exception ex)
            {
                if (debugLogFlag == 1) DebugLog.LogDebugMessage("GetGacFile exception: " + ex.Message, DebugLog.IndentType.None);
            }
            return gacFile;
        }

        /// <summary>
        /// Tri-state switch: 0 means not read yet, 1 means debug logging is on, and -1 means it is
        /// off. The first Invoke sets it from the registry.
        /// </summary>
        private static int debugLogFlag = 0;

        /// <summary>
        /// Keyed by assemblyName exactly as the caller passed it, so a path and a bare name for the
        /// same file are cached separately.
        /// </summary>
        private static Hashtable AssemblyReferences = new Hashtable();
        /// <summary>
        /// Keyed by assemblyName + "_" + className and holds the resolved Type.
        /// </summary>
        private static Hashtable ClassReferences = new Hashtable();
        /// <summary>
        /// Uses the same key as ClassReferences and holds the instance shared by calls made with
        /// reuseInstance true.
        /// </summary>
        private static Hashtable ClassInstanceReferences = new Hashtable();
        /// <summary>
        /// The key adds the member name and the argument types, so calls whose argument types
        /// differ get separate entries.
        /// </summary>
        private static Hashtable MemberReferences = new Hashtable();
        /// <summary>
        /// Public and static, so setting it changes the layout GetGacFile searches for every later
        /// lookup.
        /// </summary>
        public static bool GACFromMicrosoftNET = false;
        /// <summary>
        /// Maps a managed thread id to the parameter array of that thread's latest Invoke. When
        /// args is a non-null object[], this is the same array passed to MethodInfo.Invoke, so ref
        /// and out values written back by the call can be read here.
        /// </summary>
        public static Hashtable LastParameterSet = new Hashtable();

        /// <summary>
        /// Used to call one specific method
        /// </summary>
        /// <param name="assemblyName">Dll/Execuatbale/AssemblyFullName</param>
        /// <param name="className">Type containing full class path</param>
        /// <param name="memberName">Method or property or Field of class</param>
        /// <param name="args">Any parameters that the method takes</param>
        /// <param name="reuseInstance">When true will use any existing instance of the class, otherwise will instantiate new instance</param>
        /// <returns>The member's value or return value, or the new instance when a constructor is called</returns>
        public static object Invoke(string assemblyName,
                                    string className,
                                    string memberName = null,
                                    object args = null,
                                    object classObject = null,
                                    bool reuseInstance = true,
                                    bool notUseLatestVersion = false)
        {
            // Any exception thrown below is caught at the end and turned into a null result.
            try
            {
                // The debug value is read only while the flag is still 0. If conversion throws,
                // the flag stays 0 and the read is repeated on the next call.
                if (debugLogFlag == 0)
                {
                    // The Wow6432Node segment is inserted when syswow64\regsvr32.exe exists, that
                    // is on 64-bit Windows. A missing value falls back to "false", and a missing
                    // key makes GetValue return null, which Convert.ToBoolean also turns into
                    // false.
                    debugLogFlag = Convert.ToBoolean(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\" + ((File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"windows\syswow64\regsvr32.exe")) ? @"Wow6432Node\" : "") + @"MellaDor\HPSATest\DynamicInvoke", "debug", "false")) ? 1 : -1;
                }
                
                string logContent = "DynamicInvoke.Invoke: ";
                if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " entered", DebugLog.IndentType.Indent);

                bool isField = false;
                bool isProperty = false;
                bool isMethod = false;
                bool isClass = false;
                bool needsInstance = false;

                Assembly assembly = null;
                Type classType = null;

                FieldInfo fi = null;
                PropertyInfo pi = null;
                MethodInfo mi = null;

                // Example key: "Lib.dll_Ns.Tool" for assembly "Lib.dll" and class "Ns.Tool".
                string ClassRefKey = assemblyName + "_" + className;

                // An empty types array means member lookup uses the no-argument signature unless
                // args is an array.
                Type[] types = new Type[0];

                // The previous entry for this thread is removed first, because Hashtable.Add at
                // the later step throws on a duplicate key.
                lock (LastParameterSet)
                {
                    if (LastParameterSet.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                    {
                        LastParameterSet.Remove(Thread.CurrentThread.ManagedThreadId);
                    }
                }

                object[] parameters = null;
                // A null args gives an empty parameter array, but the method call itself still
                // receives null, because the call site checks args rather than parameters.
                if (args == null)
                {
                    parameters = new object[0];
                }
                else
                {
                    //first check if this is an array
                    if (args.GetType().BaseType.Name == "Array")
                    {
                        // An object[] is used as is, while other arrays are copied into a new
                        // object[]; for example new int[]{1,2} becomes boxed 1 and 2 with types
                        // Int32, Int32.
                        parameters = args as object[] ?? new ArrayList((Array)args).ToArray();
                        types = new Type[parameters.Length];
                        for (int i = 0; i < types.Length; i++)
                        {
                            // A null element has no runtime type, so it is described as a by-ref
                            // Object in the signature used for lookup.
                            if (parameters[i] == null)
                                types[i] = typeof(object).MakeByRefType();
                            else
                                types[i] = parameters[i].GetType();
                        }
                    }
                    else
                    {
                        // A single non-array argument is wrapped as one parameter, but types stays
                        // empty, so member lookup first tries the no-argument signature and then
                        // falls back to a lookup by name.
                        parameters = new object[] { args };
                    }
                }
                lock (LastParameterSet)
                {
                    LastParameterSet.Add(Thread.CurrentThread.ManagedThreadId, parameters);
                }


                // Example: "Lib.dll_Ns.Tool_Run_System.Int32,System.String" for Run called with an
                // int and a string.
                string key = assemblyName + "_" + className + "_" + memberName + "_" + string.Join<Type>(",", types);
                lock (ClassReferences)
                {
                    if (ClassReferences.ContainsKey(ClassRefKey))
                    {
                        classType = (Type)ClassReferences[ClassRefKey];
                    }
                }
                //try to load assembly and get class type
                if (classType == null)
                {
                    // The whole load, the caching of the assembly and the type lookup run under
                    // this lock, so concurrent first calls cannot load the same assembly twice.
                    lock (AssemblyReferences)
                    {
                        if (AssemblyReferences.ContainsKey(assemblyName))
                        {
                            assembly = (Assembly)AssemblyReferences[assemblyName];
                        }
                        else
                        {
                            //Get local name first
                            if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " attempting to load " + assemblyName + " from local path", DebugLog.IndentType.None);
                            // Candidates are tried in order: the exact path, then the path with
                            // ".dll", then with ".exe", and finally the cache folders. A local
                            // file that fails WinTrust.VerifyHPSignature ends the call with null
                            // rather than moving on to the next candidate.
                            if (File.Exists(assemblyName))
                            {
                                //IXVEVO Signature Verification
                                if (WinTrust.VerifyHPSignature(assemblyName))
                                {
                                    assembly = Assembly.LoadFrom(assemblyName);
                                }else
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage(string.Format("load assembly {0} failed due to signature verification failure", assemblyName), DebugLog.IndentType.None);
                                    return null;
                                }
                            }
                            else if (File.Exists(assemblyName + ".dll"))
                            {
                                if(WinTrust.VerifyHPSignature(assemblyName + ".dll"))
                                {
                                    assembly = Assembly.LoadFrom(assemblyName + ".dll");
                                }
                                else
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage(string.Format("load assembly {0}.dll failed due to signature verification failure", assemblyName + ".dll"), DebugLog.IndentType.None);
                                    return null;
                                }
                                  
                            }
                            else if (File.Exists(assemblyName + ".exe"))
                            {
                                if(WinTrust.VerifyHPSignature(assemblyName+".exe"))
                                {
                                    assembly = Assembly.LoadFrom(assemblyName + ".exe");
                                }
                                else
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage(string.Format("load assembly {0}.exe failed due to signature verification failure", assemblyName + ".exe"), DebugLog.IndentType.None);
                                    return null;
                                }
                                  
                            }
                            else
                            {
                                //Load from GAC
                                if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + assemblyName + " not found at local path, attempting to load from GAC_MSIL", DebugLog.IndentType.None);

                                // Cache folders are searched in this order, and the first one that
                                // yields a file that passes the check and loads is used.
                                string[] gacFolders = { "GAC_MSIL", "GAC_64", "GAC_32" };
                                foreach (string gacFolder in gacFolders)
                                {
                                    string gacFile = GetGacFile(assemblyName, gacFolder, notUseLatestVersion);
                                    if (gacFile != string.Empty)
                                    {
                                        try
                                        {
                                            // A failed check here also returns null at once,
                                            // without trying the remaining cache folders.
                                            if(WinTrust.VerifyHPSignature(gacFile))
                                            {
                                                assembly = Assembly.LoadFrom(gacFile);
                                            }
                                            else
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage(string.Format("load GAC assembly {0} failed due to signature verification failure", gacFile), DebugLog.IndentType.None);
                                                return null;
                                            }
                                               
                                        }
                                        catch { }

                                        // A LoadFrom failure is swallowed above and leaves
                                        // assembly null, so the loop moves on to the next folder.
                                        if (assembly != null)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Reached when no candidate was found or loaded.
                        if (assembly == null)
                        {
                            if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + assemblyName + " is not loaded. Returning null", DebugLog.IndentType.Outdent);
                            return null;
                        }
                        // Only successful loads are cached, so a name that failed is searched
                        // again on the next call.
                        if (!AssemblyReferences.ContainsKey(assemblyName)) AssemblyReferences.Add(assemblyName, assembly);

                        //Get class type
                        if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + "Getting class type " + className, DebugLog.IndentType.None);
                        // GetType with throwOnError false returns null for an unknown name, which
                        // is handled just after. className must be the namespace-qualified name.
                        classType = assembly.GetType(className, false);
                    }
                }
                if (classType == null)
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + className + " is not present in " + assemblyName + ". Returning null", DebugLog.IndentType.Outdent);
                    return null;
                }
                lock (ClassReferences)
                {
                    // The type is cached only after it has resolved, both when it was freshly
                    // found and when the assembly came from the cache.
                    if (!ClassReferences.ContainsKey(ClassRefKey)) ClassReferences.Add(ClassRefKey, classType);
                }
                //get member type
                lock (MemberReferences)
                {
                    if (MemberReferences.ContainsKey(key))
                    {
                        // A cached entry's kind is recognised from its runtime type name, such as
                        // RuntimeMethodInfo. Constructor calls are never cached, so they reach the
                        // check below on every call.
                        if (MemberReferences[key].GetType().Name.Contains("FieldInfo"))
                        {
                            fi = (FieldInfo)MemberReferences[key];
                            isField = true;
                        }
                        else if (MemberReferences[key].GetType().Name.Contains("PropertyInfo"))
                        {
                            pi = (PropertyInfo)MemberReferences[key];
                            isProperty = true;
                        }
                        else if (MemberReferences[key].GetType().Name.Contains("MethodInfo"))
                        {
                            mi = (MethodInfo)MemberReferences[key];
                            isMethod = true;
                        }
                    }
                    else
                    {
                        // A null or empty memberName, or one equal to className, is treated as a
                        // constructor call.
                        if (string.IsNullOrEmpty(memberName) || ((!string.IsNullOrEmpty(memberName)) && (memberName == className)))
                        {
                            if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + "Constructor is being called for class " + className, DebugLog.IndentType.None);
                            //No way to get this from a member list or a type so let's just accept it
                            isClass = true;
                            needsInstance = true;
                        }
                        else
                        {
                            if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + "Getting member " + memberName + " from " + className, DebugLog.IndentType.None);
                            // GetMember returns public instance and static members, and only the
                            // kind of the first match decides which lookup follows.
                            MemberInfo[] members = classType.GetMember(memberName);
                            if (members.Length > 0)
                            {
                                switch (members[0].MemberType)
                                {
                                    case MemberTypes.Field:
                                        fi = classType.GetField(memberName);
                                        isField = true;
                                        MemberReferences.Add(key, fi);
                                        break;
                                    case MemberTypes.Property:
                                        // The lookup with the argument types can find an indexer;
                                        // the lookup by name is the fallback for an ordinary
                                        // property.
                                        pi = classType.GetProperty(memberName, types);
                                        if (pi == null) pi = classType.GetProperty(memberName);
                                        isProperty = true;
                                        MemberReferences.Add(key, pi);
                                        break;
                                    case MemberTypes.Method:
                                        // The exact signature is tried first. The fallback by name
                                        // throws when several overloads share the name, and that
                                        // exception ends the call with null.
                                        mi = classType.GetMethod(memberName, types);
                                        if (mi == null)
                                        {
                                            mi = classType.GetMethod(memberName);
                                        }
                                        isMethod = true;
                                        MemberReferences.Add(key, mi);
                                        break;
                                }
                            }
                        }
                    }
                }

                // Member kinds other than field, property or method, such as events, leave all
                // three infos null and the call returns null.
                if (fi == null && pi == null && mi == null && !isClass)
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + memberName + " is not present in " + className + ". Returning null", DebugLog.IndentType.Outdent);
                    return null;
                }

                if (!isClass)
                {
                    if (isField)
                    {
                        needsInstance = !fi.IsStatic;
                    }
                    else if (isProperty)
                    {
                        // A property counts as static when its getter is static. The getter is
                        // looked up as a public one.
                        MethodInfo methodInfo = pi.GetGetMethod();
                        if (methodInfo == null)
                        {
                            //Assume its not static
                            needsInstance = true;
                        }
                        else
                        {
                            needsInstance = !methodInfo.IsStatic;
                        }
                    }
                    else if (isMethod)
                    {
                        needsInstance = !mi.IsStatic;
                    }
                }

                // The instance comes first from the caller's classObject, then from the cache when
                // reuseInstance is true, and is otherwise created.
                if (needsInstance)
                {
                    if (reuseInstance)
                    {
                        if (classObject == null)
                        {
                            lock (ClassInstanceReferences)
                            {
                                if (ClassInstanceReferences.ContainsKey(ClassRefKey))
                                {
                                    classObject = ClassInstanceReferences[ClassRefKey];
                                }
                            }
                        }
                    }
                    if (classObject == null)
                    {
                        if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " instantiating " + className, DebugLog.IndentType.None);
                        // Constructor arguments are passed only for constructor calls; for member
                        // access the parameterless constructor is used.
                        classObject = Activator.CreateInstance(classType, isClass ? parameters : null);
                        if (args != null)
                        {
                            // For an enum type the created zero value is replaced by parsing args,
                            // which must then be a string; for example args "Red" gives the member
                            // Red.
                            if (classType.BaseType.ToString() == "System.Enum")
                            {
                                classObject = Enum.Parse(classType, (string)args);
                            }
                        }
                        if (classObject != null)
                        {
                            lock (ClassInstanceReferences)
                            {
                                if (ClassInstanceReferences.ContainsKey(ClassRefKey))
                                {
                                    // With reuseInstance false the new object replaces any cached
                                    // one. With true, reaching here means nothing was cached, so
                                    // the new object is stored.
                                    if (!reuseInstance) ClassInstanceReferences.Remove(ClassRefKey);
                                }
                                if (!ClassInstanceReferences.ContainsKey(ClassRefKey)) ClassInstanceReferences.Add(ClassRefKey, classObject);
                            }
                        }
                    }
                }
                if (isClass)
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " returning instantiated " + className, DebugLog.IndentType.Outdent);
                    // Returns the instance, which may be the caller's own object or the cached one
                    // rather than a newly built object.
                    return classObject;
                }
                else if (isField)
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " setting value for field " + memberName + " and returning its value", DebugLog.IndentType.Outdent);
                    // Any non-null args is assigned whole, so an array argument is stored as the
                    // array; the field is then read back and returned.
                    if (args != null)
                        fi.SetValue(classObject, args, BindingFlags.SetField, null, null);
                    return fi.GetValue(classObject);
                }
                else if (isProperty)
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " setting value for property " + memberName + " and returning its value", DebugLog.IndentType.Outdent);
                    // The property is set with no index arguments when args is non-null, and its
                    // value is then read back and returned.
                    if (args != null)
                        pi.SetValue(classObject, args, BindingFlags.SetProperty, null, null, null);
                    return pi.GetValue(classObject, BindingFlags.GetProperty, null, null, null);
                }
                else if (isMethod)
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " calling method " + memberName + " and returning", DebugLog.IndentType.Outdent);
                    // parameters is passed only when args is non-null; a single non-array argument
                    // arrives as a one-element array.
                    return mi.Invoke(classObject, BindingFlags.InvokeMethod, null, args == null ? null : parameters, null);
                }
                else
                {
                    if (debugLogFlag == 1) DebugLog.LogDebugMessage(logContent + " returning null", DebugLog.IndentType.Outdent);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // This logging is controlled by DebugLog.IsDebug, not by debugLogFlag.
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DynamicInvoke, The member is: " + memberName + ", the details are:" + Environment.NewLine + ex.ToString() + Environment.NewLine + "this Exception is expected", DebugLog.IndentType.None);
                return null;
            }
        }

        /// <summary>
        /// classKey must follow the ClassRefKey form assemblyName + "_" + className for the cached
        /// instance to be found and removed.
        /// </summary>
        public static void Cleanup(string detectionAssembly, string classKey)
        {
            try
            {
                lock (ClassInstanceReferences)
                {
                    if (ClassInstanceReferences.ContainsKey(classKey))
                    {
                        ClassInstanceReferences.Remove(classKey);
                    }
                }
            }
            catch (Exception ex)
            {
                if (debugLogFlag == 1) DebugLog.LogDebugMessage("DynamicInvoke.Cleanup:  exception: " + ex.Message, DebugLog.IndentType.None);
            }
        }
    }
}
