/*
 * Reads the VimAssemblyVersionAttribute value from a DLL through reflection-only loading, in an
 * object that can be called across application domains.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using VirtualInfrastructure.Utils;

namespace VpxClient.Login {
   // Needed so we can pass assembly types from the child domain to the parent domain.
   public class SharedDllLoader : MarshalByRefObject {
      /// <summary>
      /// The attribute is matched by full type name. The method returns null when it is missing,
      /// when its argument isn't a string, since the failed cast is caught, or when the load fails.
      /// </summary>
      public string GetVimAssemblyVersion(string dllPath) {
         string vimAssemblyVersion = null;
         try {
            Assembly asm = Assembly.ReflectionOnlyLoadFrom(dllPath); 
            IList<CustomAttributeData> cadList = CustomAttributeData.GetCustomAttributes(asm);
            foreach (CustomAttributeData cad in cadList) {
               if (cad.Constructor.DeclaringType.FullName == "VirtualInfrastructure.Utils.VimAssemblyVersionAttribute") {
                  vimAssemblyVersion = (string)(cad.ConstructorArguments[0].Value);
                  break;
               }
            }
         }
         catch (Exception exc) {
            Log.Trace(exc);
         }
         return vimAssemblyVersion;
      }
   }
}
