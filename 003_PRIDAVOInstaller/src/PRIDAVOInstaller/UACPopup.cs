using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PRIDAVOInstaller
{
    public partial class UACPopup : Form
    {
        public UACPopup(string title, string path, string description, X509Certificate2 certificate, bool isValid)
        {
            InitializeComponent();
            labelTitle.Text = title;
            labelPath.Text = path;
            textDescription.Text = description.Replace("\n", Environment.NewLine);
            labelPublisher.Text = "Publisher: " + (certificate != null ? certificate.GetNameInfo(X509NameType.SimpleName, false) : "none (no certificate)");
            labelValid.Text = isValid ? "The package is signed and verified." : "The package could not be verified.";
            labelValid.ForeColor = isValid ? Color.DarkGreen : Color.DarkRed;
        }
    }
}
