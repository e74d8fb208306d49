/*
 * Hosts an ActiveX control in a Windows Forms window. AxForm looks up the control's type from a
 * ProgID and throws if the ProgID isn't registered. It then creates an AxControl with that type's
 * GUID, adds it inside BeginInit/EndInit and a suspended layout, sizes it and shows the form, all
 * from the constructor. Every later Resize re-runs OnResize, so the control follows the form's
 * size.
 */
using System;
using System.Windows.Forms;

namespace AxForms
{
    /// <summary>
    /// AxHost is abstract, so this subclass only passes the CLSID string to the base constructor.
    /// </summary>
    public class AxControl : AxHost
    {
        /// <summary>
        /// A constructor demanded by AxHost
        /// </summary>
        /// <param name="strCLSID">the guid used to initialize the AxHost</param>
        public AxControl(string strCLSID)
            : base(strCLSID)
        {
        }
    }

    /// <summary>
    /// Form hosting an ActiveX control.
    /// </summary>
    public class AxForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required Containter for the forms Designer Support
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// the Active Control
        /// </summary>
        private AxControl m_axCtrl;

        /// <summary>
        /// contructor for the AxForm
        /// </summary>
        /// <param name="strProgID"> the id used to find the guid of the Active Control</param>
        public AxForm(string strProgID)
        {
            // Required for Designer support.
            InitializeComponent(strProgID);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is released only on explicit disposal; the hosted control
            // sits in Controls, which the base Form disposes with its children.
            if (disposing)
            {
                // Release the designer components.
                if (components != null) components.Dispose();
            }
            // Release the base form.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support. Modify the contents of 
        /// this function using the form editor.
        /// </summary>
        private void InitializeComponent(string strProgID)
        {
            // Create a resource manager for this form.
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AxForm));
            // Get the type and GUID for the control being hosted.
            System.Type tyActiveCtrl = System.Type.GetTypeFromProgID(strProgID, true);
            m_axCtrl = new AxControl(tyActiveCtrl.GUID.ToString());
            // Start suspending layout as this keeps you from gettting a 
            //  big run on event by event screen redraw.
            ((System.ComponentModel.ISupportInitialize)(m_axCtrl)).BeginInit();
            SuspendLayout();
            m_axCtrl.Enabled = true;
            m_axCtrl.Name = "axCtrl";
            m_axCtrl.TabIndex = 0;
            // Add our controls to the form
            Controls.Add(m_axCtrl);
            this.Name = "AxForm";
            // Finish data initilization for the AxHosted control.
            ((System.ComponentModel.ISupportInitialize)(m_axCtrl)).EndInit();
            // Resize the control whenever the form is resized.
            Resize += new EventHandler(AxForm_Resize);
            // Finish resuming layout for the form.
            ResumeLayout(false);
            //Size the control inside the form.
            OnResize();
            // Tell the form to show itself. 
            Show();
        }

        /// <summary>
        /// Resize the ActiveX control.
        /// </summary>
        private void AxForm_Resize(object sender, EventArgs e)
        {
            OnResize();
        }

        /// <summary>
        /// Resize the ActiveX control.
        /// </summary>
        private void OnResize()
        {
            // Uses the form's client area, inside the border and title bar.
            m_axCtrl.Width = ClientSize.Width;
            m_axCtrl.Height = ClientSize.Height;
        }
    }
}
