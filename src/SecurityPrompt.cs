/*
 * Shows a topmost confirmation dialog saying that an application wants to use a virtual smart card
 * certificate, with OK and Cancel buttons whose choice is read back through IsClickOk. The
 * constructor cleans up the application name, resolves the certificate's common name through
 * ManagedCertificates.FindCertificate, and fills in the localized title and message from
 * resources. It then starts a thread that, for about five seconds, keeps asking the UI thread to
 * activate the form and bring it to the front. The buttons and the IsClickOk getter clear
 * BringToFrontThread under a lock, which is the signal that ends that thread.
 */
namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.Versioning;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Windows.Forms;

    using Obrotro.Authentication.UserCredentialServices.Tracing;

    /// <summary>
    ///     Summary description for SecurityPrompt.
    /// </summary>
    public class SecurityPrompt : Form
    {
        #region Constants

        /// <summary>
        /// Loaded from the directory of the executing assembly, not from the working directory.
        /// </summary>
        private const string VirtualSmartCardImageFileName = "VirtualSmartcardIcon.bmp";

        private const string ResourceFileTitleId = "SecurityTitle";

        private const string ResourceFileMessageId = "SecurityMessage";
        #endregion

        /// <summary>
        /// Supplies the SecurityTitle and SecurityMessage strings for the current culture.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(SecurityPrompt));

        /// <summary>
        /// Background thread to bring form to front
        /// </summary>
        private Thread _bringToFrontThread;

        /// <summary>
        /// Dialog result
        /// </summary>
        private bool _isClickOk;

        #region Private Properties

        /// <summary>
        /// Accessor for bringToFrontThread data member (intended for use with locked resource)
        /// </summary>
        private Thread BringToFrontThread
        {
            get
            {
                // EnsureAtFront reads this value on its own thread while the UI thread clears it,
                // so both sides go through this lock.
                lock (_stateLock)
                {
                    return _bringToFrontThread;
                }
            }
            set
            {
                lock (_stateLock)
                {
                    _bringToFrontThread = value;
                }
            }
        }

        /// <summary>
        /// Declared after the property, but field initializers run before the constructor body, so
        /// the lock exists before the thread starts.
        /// </summary>
        private readonly object _stateLock = new object();

        #endregion

        #region Windows Designer Generated Code

        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components;

        private Button OK;

        private Button Cancel;

        private Label Message;

        private PictureBox VirtualSmartcardImage;

        #endregion

        #region Begin Application Code

        /// <summary>
        ///     Initializes a new instance of the <see cref="SecurityPrompt"/> class.
        /// </summary>
        /// <param name="application">
        /// The application Name
        /// </param>
        /// <param name="certificateHash">
        /// The certificate thumbprint
        /// </param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Used as dialog, easier to dispose")]
        public SecurityPrompt(string application, string certificateHash)
        {
            // Must run first, because it creates the controls that the following lines set.
            InitializeComponent();

            var assemblyLocation = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
            this.VirtualSmartcardImage.ImageLocation = assemblyLocation + @"\" + VirtualSmartCardImageFileName;

            var sanitisedApplicationName = string.Empty;
            foreach (var originalCharacter in application)
            {
                var characterToKeep = originalCharacter >= (char)0x20 ? originalCharacter : '?';
                if (originalCharacter == 0) continue;
                sanitisedApplicationName += characterToKeep;

            }
            // Keeps only the part after the last backslash, so "C:\Tools\signer.exe" becomes
            // "signer.exe". With no backslash, LastIndexOf gives -1 and the whole name stays.
            sanitisedApplicationName = sanitisedApplicationName.Substring(sanitisedApplicationName.LastIndexOf('\\') + 1);
            // Names longer than 120 characters are cut to the first 120.
            if (sanitisedApplicationName.Length > 120)
            {
                sanitisedApplicationName = sanitisedApplicationName.Substring(0, 120);
            }
            var message = ResourceManager.GetString(ResourceFileMessageId, CultureInfo.CurrentCulture) ?? string.Empty;
            // The resource text takes the cleaned application name as {0} and the certificate name
            // as {1}; a missing resource gives an empty message.
            this.Message.Text = string.Format(message, sanitisedApplicationName, ExtractCertificateName(certificateHash));

            Text = ResourceManager.GetString(ResourceFileTitleId, CultureInfo.CurrentCulture) ?? string.Empty;

            // Runs outside the UI thread and has the UI thread call Activate and BringToFront.
            BringToFrontThread = new Thread(EnsureAtFront);
            // A foreground thread; it ends after five rounds or within about a second of
            // BringToFrontThread being cleared.
            BringToFrontThread.Start();
        }

        /// <summary>
        /// Extract certificate name from the certificate thumbprint.
        /// </summary>
        /// <param name="certificateHash">
        /// The hash of the certificate
        /// </param>
        /// <returns>
        /// The Certificate Name
        /// </returns>
        private string ExtractCertificateName(string certificateHash)
        {
            // FindCertificate returns null for a null or unknown thumbprint, and a using statement
            // accepts null.
            using (var certificate = ManagedCertificates.FindCertificate(certificateHash))
            {
                if (certificate == null)
                {
                    // With no matching certificate, the raw thumbprint is shown instead.
                    return certificateHash;
                }

                try
                {
                        // Decodes one component per line in reversed order and takes the first CN.
                        // For example, "CN=Jo Smith" yields "Jo Smith", while a bare "CN=" fails
                        // the length check and is skipped.
                        var components = certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.Reversed).Split('\n');

                        foreach (var component in components)
                        {
                            if (component.Length > 3 && component.StartsWith("CN="))
                            {
                                return component.Substring(3);
                            }
                        }

                }
                catch (Exception)
                {
                    // Ignore - format the whole name if we can't extract the CN component
                }

                // Reached when no CN component was found or when decoding threw.
                return certificate.SubjectName.Format(false);
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        ///     Did the user select OK?
        /// </summary>
        public bool IsClickOk
        {
            get
            {
                // Reading the result also clears the thread reference, so a caller that reads it
                // after the dialog closes ends the bring-to-front loop.
                this.BringToFrontThread = null;
                return this._isClickOk;               
            }
            private set
            {
                this._isClickOk = value;
            }
        }

        #endregion

        #region Private Events

        /// <summary>
        ///     Evt for OK button - just close without cancel
        /// </summary>
        /// <param name="sender">
        /// Object sender 
        /// </param>
        /// <param name="e">
        /// Event arguments 
        /// </param>
        private void OnClickOkButton(object sender, EventArgs e)
        {
            IsClickOk = true;

            // Cleared before Close so EnsureAtFront stops at its next check instead of queuing
            // more activations.
            BringToFrontThread = null;

            Close();
        }

        /// <summary>
        ///     Evt for Cancel button - flag
        /// </summary>
        /// <param name="sender">
        /// Object sender 
        /// </param>
        /// <param name="e">
        /// Event arguments 
        /// </param>
        private void OnClickCancelButton(object sender, EventArgs e)
        {
            IsClickOk = false;

            BringToFrontThread = null;

            Close();
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Bring the form to the front
        /// </summary>
        private void EnsureAtFront()
        {
            try
            {
                // At most five rounds, one second apart; the first activation comes after one
                // second.
                for (var i = 0; i < 5; i++)
                {
                    Thread.Sleep(1000);

                    // A null value means a button was clicked or IsClickOk was read.
                    if (BringToFrontThread == null)
                    {
                        break;
                    }

                    // Controls may only be touched on the thread that made them.
                    BeginInvoke((Action)(() =>
                    {
                        Activate();
                        this.BringToFront();
                    }));
                }
            }
            catch (Exception ex)
            {
                // Also catches BeginInvoke failing when the form has no window handle yet or has
                // been disposed, which ends the loop early.
                Logging.TraceError("SecurityPrompt::EnsureAtFront failed {0}", ex);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether to dispose ...
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The designer components are released only on explicit disposal; the base Form
            // disposes the child controls.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(SecurityPrompt));
            this.OK = new Button();
            this.Cancel = new Button();
            this.Message = new Label();
            this.VirtualSmartcardImage = new PictureBox();
            ((ISupportInitialize)(this.VirtualSmartcardImage)).BeginInit();
            this.SuspendLayout();

            // 
            // OK
            // 
            this.OK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.OK.BackColor = SystemColors.ControlLight;
            this.OK.FlatStyle = FlatStyle.Flat;
            this.OK.Location = new Point(400, 300);
            this.OK.Name = "OK";
            this.OK.Size = new Size(75, 23);
            this.OK.TabIndex = 0;
            this.OK.Text = "OK";
            this.OK.UseVisualStyleBackColor = false;
            this.OK.Click += this.OnClickOkButton;
            // 
            // Cancel
            // 
            this.Cancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.Cancel.BackColor = SystemColors.ControlLight;
            this.Cancel.FlatStyle = FlatStyle.Flat;
            this.Cancel.Location = new Point(480, 300);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new Size(75, 23);
            this.Cancel.TabIndex = 1;
            this.Cancel.Text = "Cancel";
            this.Cancel.UseVisualStyleBackColor = false;
            this.Cancel.Click += this.OnClickCancelButton;
            // 
            // Message
            // 
            this.Message.AutoSize = true;
            this.Message.Location = new Point(250, 60);
            this.Message.MaximumSize = new Size(300, 200);
            this.Message.MinimumSize = new Size(300, 200);
            this.Message.Name = "Message";
            this.Message.Size = new Size(300, 200);
            this.Message.TabIndex = 2;
            this.Message.Text = "An application is asking to use your identity. ";
            // 
            // VirtualSmartcardImage
            // 
            this.VirtualSmartcardImage.ImageLocation = VirtualSmartCardImageFileName;
            this.VirtualSmartcardImage.Location = new Point(0, 0);
            this.VirtualSmartcardImage.Margin = new Padding(0);
            this.VirtualSmartcardImage.Name = "VirtualSmartcardImage";
            this.VirtualSmartcardImage.Size = new Size(235, 336);
            this.VirtualSmartcardImage.TabIndex = 3;
            this.VirtualSmartcardImage.TabStop = false;
            // 
            // SecurityPrompt
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLightLight;
            this.BackgroundImageLayout = ImageLayout.Center;
            this.ClientSize = new Size(574, 336);
            this.Controls.Add(this.VirtualSmartcardImage);
            this.Controls.Add(this.Message);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.OK);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));

            this.MaximumSize = new Size(590, 375);
            this.MinimumSize = new Size(590, 375);
            this.Name = "SecurityPrompt";
            this.ShowIcon = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Obrotro Virtual Smart Card";
            this.TopMost = true;
            ((ISupportInitialize)(this.VirtualSmartcardImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #endregion
    }
}
