/*
 * Modal error dialog that shows an exception's message above its full ToString text in a
 * read-only, scrollable box. The constructor is private, so forms come only from the static
 * ShowDialog overloads, which all funnel into DoShowDialog. Overloads without a title take it from
 * a VIException's Title; otherwise the form keeps its "Error" caption. DoShowDialog holds a static
 * lock, so dialogs from different threads appear one at a time.
 */
using System;
using System.Windows.Forms;
using VirtualInfrastructure.Exceptions;

namespace VpxClientCommon.Forms
{
   public class ErrorForm : Form
   {
      private Button mOk;
      private TextBox mDetails;
      private Label mMessage;
      private Panel mPnlBottom;
      private System.ComponentModel.IContainer components = null;

      #region Constructor etc

      private ErrorForm()
      {
         InitializeComponent();
      }

     #region Disposes

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }
     #endregion Dispose
      #region Designer generated code

      /// <summary>
      /// mMessage docks to the top, the OK panel to the bottom, and mDetails fills the rest.
      /// ControlBox is off, so the OK button, through its DialogResult, or Enter, through
      /// AcceptButton, closes the dialog with OK.
      /// </summary>
      private void InitializeComponent()
      {
         this.mOk = new System.Windows.Forms.Button();
         this.mDetails = new System.Windows.Forms.TextBox();
         this.mMessage = new System.Windows.Forms.Label();
         this.mPnlBottom = new System.Windows.Forms.Panel();
         this.mPnlBottom.SuspendLayout();
         this.SuspendLayout();
         // 
         // mOk
         // 
         this.mOk.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.mOk.ImeMode = System.Windows.Forms.ImeMode.NoControl;
         this.mOk.Location = new System.Drawing.Point(222, 3);
         this.mOk.Name = "mOk";
         this.mOk.Size = new System.Drawing.Size(75, 23);
         this.mOk.TabIndex = 1;
         this.mOk.Text = "&Ok";
         this.mOk.UseVisualStyleBackColor = true;
         // 
         // mDetails
         // 
         this.mDetails.Dock = System.Windows.Forms.DockStyle.Fill;
         this.mDetails.Location = new System.Drawing.Point(8, 44);
         this.mDetails.Multiline = true;
         this.mDetails.Name = "mDetails";
         this.mDetails.ReadOnly = true;
         this.mDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
         this.mDetails.Size = new System.Drawing.Size(518, 239);
         this.mDetails.TabIndex = 0;
         this.mDetails.WordWrap = false;
         // 
         // mMessage
         // 
         this.mMessage.Dock = System.Windows.Forms.DockStyle.Top;
         this.mMessage.Location = new System.Drawing.Point(8, 8);
         this.mMessage.Name = "mMessage";
         this.mMessage.Size = new System.Drawing.Size(518, 36);
         this.mMessage.TabIndex = 3;
         this.mMessage.Text = "message";
         this.mMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
         // 
         // mPnlBottom
         // 
         this.mPnlBottom.Controls.Add(this.mOk);
         this.mPnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
         this.mPnlBottom.Location = new System.Drawing.Point(8, 283);
         this.mPnlBottom.Name = "mPnlBottom";
         this.mPnlBottom.Size = new System.Drawing.Size(518, 27);
         this.mPnlBottom.TabIndex = 5;
         // 
         // ErrorForm
         // 
         this.AcceptButton = this.mOk;
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(534, 318);
         this.ControlBox = false;
         this.Controls.Add(this.mDetails);
         this.Controls.Add(this.mMessage);
         this.Controls.Add(this.mPnlBottom);
         this.Font = new System.Drawing.Font("Tahoma", 8.25F);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.MinimumSize = new System.Drawing.Size(540, 150);
         this.Name = "ErrorForm";
         this.Padding = new System.Windows.Forms.Padding(8);
         this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "Error";
         this.mPnlBottom.ResumeLayout(false);
         this.ResumeLayout(false);
         this.PerformLayout();

      }
      #endregion Designer
      #endregion Constructor etc

      private static object _lock = new object();
      #region ShowDialog

      public static DialogResult ShowDialog(
        Exception exp)
      {
         string title = null;
         if(exp is VIException)
         {
            title = ((VIException)exp).Title;
         }

         return DoShowDialog(null, exp, title);   
      }

     public static DialogResult ShowDialog(
        Exception exp, string title)
      {
         return DoShowDialog(null, exp, title);
      }

      public static DialogResult ShowDialog(
         Form owner,  Exception exp, string title)
      {
         return DoShowDialog(owner, exp, title);
      }

      public static DialogResult ShowDialog(Form owner, Exception exp)
      {
         string title = null;
         if (exp is VIException)
         {
            title = ((VIException)exp).Title;
         }

         return DoShowDialog(owner, exp, title);
      }

      private static DialogResult DoShowDialog(
               Form owner, Exception exp, string title)
      {
         lock (_lock)
         {
            using(ErrorForm form = new ErrorForm())
            {
               string origTitle = form.Text;
               if (title != null)
               {
                  form.Text = title;
               }
               // exp must not be null: its Message and ToString() fill the two text areas.
               form.Message.Text = exp.Message;
               form.Details.Text = exp.ToString();

               DialogResult result = System.Windows.Forms.DialogResult.OK;
               if (owner == null)
               {
                  result = form.ShowDialog();
               }
               else
               {
                  result = form.ShowDialog(owner);
               }
               form.Text = origTitle;
               return result;
            }
         }
      }
     #endregion ShowDialog

      private TextBox Details
      {
         get { return mDetails; }
      }

      private Label Message
      {
         get { return mMessage; }
      }
   }
}
