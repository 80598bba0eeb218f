/*
 * Loads assemblies that an application domain cannot find from a fixed directory, for both normal
 * and reflection-only loads. The constructor subscribes both resolve events and Dispose
 * unsubscribes them. Each handler tries the directory file first, keeps it only if its identity
 * matches the request, and otherwise loads by full name.
 */
using System;
using System.IO;
using System.Reflection;
using VirtualInfrastructure.Utils;

namespace VpxClient.Utils
{
   /// <summary>
   /// Fits the single-string Assembly.LoadFrom, Load and their reflection-only forms, so they pass
   /// as method groups.
   /// </summary>
   public delegate Assembly AssemblyLoadDelegate(string key);

   public class AssemblyResolver : IDisposable
   {
      private AppDomain _domain = null;
      private string _dllPath = null;

      public AssemblyResolver(string dllPath, AppDomain domain)
      {
         if (dllPath == null)
            throw new ArgumentNullException("dllPath");

         if (domain == null)
            throw new ArgumentNullException("domain");

         this._dllPath = dllPath;
         this._domain = domain;

         domain.AssemblyResolve += this.Domain_AssemblyResolve;
         domain.ReflectionOnlyAssemblyResolve += this.Domain_ReflectionOnlyAssemblyResolve;
      }

      private Assembly Domain_AssemblyResolve(object sender, ResolveEventArgs args)
      {
         return this.ResolveAssembly(args, Assembly.LoadFrom, Assembly.Load);
      }

      private Assembly Domain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
      {
         return this.ResolveAssembly(args, Assembly.ReflectionOnlyLoadFrom, Assembly.ReflectionOnlyLoad);
      }

      /// <summary>
      /// Name being resolved on this thread; a nested resolve for that same name returns null at
      /// once.
      /// </summary>
      [ThreadStatic]
      private static string _missingAssembly = "";

      private Assembly ResolveAssembly(ResolveEventArgs args, AssemblyLoadDelegate loadFromFileDelegate, AssemblyLoadDelegate loadFromNameDelegate)
      {
         if (args.Name == _missingAssembly)
         {
            // Sanity check, prevents stack overflow from recursive calls
            return null;
         }

         Exception errorFile = null;
         AssemblyName assemblyName = new AssemblyName(args.Name);
         // Set before loading so a load that raises the event again for this name stops at the
         // check above.
         _missingAssembly = args.Name;
         string assemblyPath = this._dllPath + "\\" + assemblyName.Name + ".dll";

         try
         {
            if (File.Exists(assemblyPath))
            {
               Assembly assemblyFromFile = loadFromFileDelegate(assemblyPath);
               // A file with a non-matching identity is not returned; the name-based load below
               // runs instead.
               if (this.AssemblyMatchesName(assemblyFromFile, assemblyName))
               {
                  _missingAssembly = "";
                  return assemblyFromFile;
               }
            }
         }
         catch (Exception ex)
         {
            // Kept only to be logged if the name-based load fails too.
            errorFile = ex;
         }

         try
         {
            return loadFromNameDelegate(args.Name);
         }
         catch (Exception ex)
         {
            string msg = String.Format("Error loading assembly '{0}'", args.Name);
            if (errorFile != null)
               Log.Trace(msg, errorFile);
            Log.Trace(msg, ex);
         }

         return null;
      }

      /// <summary>
      /// With a requested public key token, the found assembly needs a reference match, the same
      /// token bytes and an equal version; without one, only simple names are compared.
      /// </summary>
      private bool AssemblyMatchesName(Assembly assembly, AssemblyName name)
      {
         AssemblyName assemblyName = new AssemblyName(assembly.FullName);

         byte[] nameToken = name.GetPublicKeyToken();
         if (nameToken != null && nameToken.Length > 0)
         {
            if (!AssemblyName.ReferenceMatchesDefinition(assemblyName, name))
               return false;

            byte[] assemblyToken = assemblyName.GetPublicKeyToken();
            if (assemblyToken == null)
               return false;

            if (assemblyToken.Length != nameToken.Length)
               return false;
            for (int i = 0; i < nameToken.Length; i++)
            {
               if (nameToken[i] != assemblyToken[i])
                  return false;
            }

            if (name.Version != assemblyName.Version)
               return false;
         }
         else
         {
            if (name.Name != assemblyName.Name)
               return false;
         }

         return true;
      }

      public void Dispose()
      {
         if (this._domain != null)
         {
            this._domain.AssemblyResolve -= this.Domain_AssemblyResolve;
            this._domain.ReflectionOnlyAssemblyResolve -= this.Domain_ReflectionOnlyAssemblyResolve;
            // Makes a second Dispose do nothing.
            this._domain = null;
         }
      }
   }
}
