using System.ComponentModel;
using System.Windows.Forms;

namespace VpxClientCommon
{
   /// <summary>
   /// The combo box in which the user types or picks a server name. It adds itself to the form's
   /// component container, so it is disposed with the form's other components.
   /// </summary>
   public class ServerCombo : ComboBox
   {
      public ServerCombo(IContainer container)
      {
         if (container != null)
         {
            container.Add(this);
         }
      }
   }
}
