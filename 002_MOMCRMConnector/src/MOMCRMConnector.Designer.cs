namespace MOMCRMConnector
{
    partial class MOMCRMConnector
    {
        //The designer components
        private System.ComponentModel.IContainer components = null;

        //The custom command that runs the configured alert command line.
        private readonly int PRIVATE_COMMAND_ID = 200;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "MOMCRMConnector";
        }
    }
}
