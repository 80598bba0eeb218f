// Stand-in for the client program (VIClient.dll): its main window, shown after a successful login
// until it is closed. It says where it is connected, lists the links handed over through the
// ClientHub, and offers "Relogin" and "Newlogin <server>", which the launcher acts on.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VpxClient
{
   internal sealed class MainWindow : Form
   {
      private readonly ListBox _links;
      private readonly TextBox _server;

      /// <summary>Raised by the Relogin button, before the window closes.</summary>
      public event Action Relogin;

      /// <summary>Raised by the Newlogin button with the typed server name, before the window closes.</summary>
      public event Action<string> Newlogin;

      public MainWindow(string connectedText, string locale)
      {
         Text = "Client";
         ClientSize = new Size(480, 320);
         StartPosition = FormStartPosition.CenterScreen;

         Label connected = new Label { Name = "connected", Text = connectedText, AutoSize = true, Location = new Point(12, 12) };
         Label localeLabel = new Label
         {
            Name = "locale",
            Text = "Locale: " + (string.IsNullOrEmpty(locale) ? "(default)" : locale),
            AutoSize = true,
            Location = new Point(12, 36)
         };
         Label linksLabel = new Label { Text = "Links received:", AutoSize = true, Location = new Point(12, 64) };
         _links = new ListBox
         {
            Name = "links",
            Location = new Point(12, 84),
            Size = new Size(456, 150),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
         };

         Button relogin = new Button
         {
            Name = "relogin",
            Text = "Relogin",
            Location = new Point(12, 280),
            Size = new Size(90, 26),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
         };
         _server = new TextBox
         {
            Name = "server",
            Location = new Point(200, 282),
            Size = new Size(170, 22),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
         };
         Button newlogin = new Button
         {
            Name = "newlogin",
            Text = "Newlogin",
            Location = new Point(378, 280),
            Size = new Size(90, 26),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
         };
         Label serverLabel = new Label
         {
            Text = "Server:",
            AutoSize = true,
            Location = new Point(148, 285),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
         };

         relogin.Click += delegate
         {
            Action handler = Relogin;
            if (handler != null) handler();
            Close();
         };
         newlogin.Click += delegate
         {
            Action<string> handler = Newlogin;
            if (handler != null) handler(_server.Text.Trim());
            Close();
         };

         Controls.AddRange(new Control[] { connected, localeLabel, linksLabel, _links, relogin, serverLabel, _server, newlogin });
         AcceptButton = newlogin;
      }

      /// <summary>Adds a link received through the hub; call on the window's thread.</summary>
      public void AddLink(string link)
      {
         _links.Items.Add(link);
      }
   }
}
