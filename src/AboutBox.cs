using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// The About box: shows the product name, version, description and copyright
    /// read from the program's assembly.  Form1 shows it at every start.
    /// </summary>
    public class AboutBox : Form
    {
        /// <summary>
        /// Its text is reused for the window title, so the title shows the same name, fallback
        /// included.
        /// </summary>
        private Label productLabel;
        private Label versionLabel;
        private Label copyrightLabel;
        private TextBox descriptionTextBox;
        private Button okButton;

        public AboutBox()
        {
            // GetExecutingAssembly gives the assembly this code is compiled into, so a caller in
            // another assembly still sees this assembly's attributes.
            Assembly assembly = Assembly.GetExecutingAssembly();

            this.productLabel = new Label();
            this.productLabel.Name = "productLabel";
            this.productLabel.Location = new Point(12, 12);
            this.productLabel.Size = new Size(370, 20);
            // The bold font is built from the form's font as it is when the constructor runs,
            // keeping its family and size.
            this.productLabel.Font = new Font(this.Font, FontStyle.Bold);
            this.productLabel.Text = ProductNameOf(assembly);

            this.versionLabel = new Label();
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Location = new Point(12, 36);
            this.versionLabel.Size = new Size(370, 20);
            // The helper always yields some text, falling back to Application.ProductVersion, so
            // the label never reads just "Version ".
            this.versionLabel.Text = "Version " + ProductVersionOf(assembly);

            this.copyrightLabel = new Label();
            this.copyrightLabel.Name = "copyrightLabel";
            this.copyrightLabel.Location = new Point(12, 60);
            this.copyrightLabel.Size = new Size(370, 20);
            AssemblyCopyrightAttribute copyright =
                (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));
            // GetCustomAttribute returns null when the attribute is missing; the label is then
            // left empty.
            this.copyrightLabel.Text = copyright != null ? copyright.Copyright : "";

            this.descriptionTextBox = new TextBox();
            this.descriptionTextBox.Name = "descriptionTextBox";
            this.descriptionTextBox.Location = new Point(12, 88);
            this.descriptionTextBox.Size = new Size(370, 80);
            // Multiline, read-only and vertical scroll bars let a long description scroll inside
            // the 80-pixel box. With TabStop off, focus does not land in the box.
            this.descriptionTextBox.Multiline = true;
            this.descriptionTextBox.ReadOnly = true;
            this.descriptionTextBox.ScrollBars = ScrollBars.Vertical;
            this.descriptionTextBox.TabStop = false;
            AssemblyDescriptionAttribute description =
                (AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute));
            this.descriptionTextBox.Text = description != null ? description.Description : "";

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(307, 180);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;

            this.Controls.Add(this.productLabel);
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.copyrightLabel);
            this.Controls.Add(this.descriptionTextBox);
            this.Controls.Add(this.okButton);

            this.Text = "About " + this.productLabel.Text;
            // 394 = 12 margin + 370 control width + 12 margin. The OK button ends at 307 + 75 =
            // 382, in line with the right edge of the other controls.
            this.ClientSize = new Size(394, 217);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            // With both the accept and the cancel button set to OK, Enter and Esc both end the
            // dialog with DialogResult.OK.
            this.AcceptButton = this.okButton;
            this.CancelButton = this.okButton;
        }

        /// <summary>
        /// The product name of the program's assembly (Application.ProductName when the
        /// assembly carries no product attribute).
        /// </summary>
        private static string ProductNameOf(Assembly assembly)
        {
            AssemblyProductAttribute product =
                (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            // An empty product string counts as absent, so the name comes from
            // Application.ProductName instead.
            if (product != null && !string.IsNullOrEmpty(product.Product))
                return product.Product;
            return Application.ProductName;
        }

        /// <summary>
        /// The product version of the program's assembly (Application.ProductVersion when the
        /// assembly carries no informational version).
        /// </summary>
        private static string ProductVersionOf(Assembly assembly)
        {
            AssemblyInformationalVersionAttribute version =
                (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));
            // An informational version such as "2.1-beta" is returned as it is. A missing or empty
            // one gives Application.ProductVersion.
            if (version != null && !string.IsNullOrEmpty(version.InformationalVersion))
                return version.InformationalVersion;
            return Application.ProductVersion;
        }
    }
}
