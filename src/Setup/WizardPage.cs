using System.Windows.Forms;

namespace Torvonix.Setup
{
    /// <summary>
    /// Base of every page that the wizard hosts. The wizard sets Host when it loads the page and
    /// calls OnNextClicked when the user clicks Next.
    /// </summary>
    internal class WizardPage : UserControl
    {
        private SetupWizard m_Host;

        internal SetupWizard Host
        {
            get { return m_Host; }
            set { m_Host = value; }
        }

        /// <summary>
        /// Pages navigate first and then call this, which commits the page's changes.
        /// </summary>
        public virtual void OnNextClicked()
        {
            CommitChanges();
        }

        public virtual void CommitChanges()
        {
        }
    }
}
