using System.Windows.Forms;

namespace GalreVo
{
    /// <summary>
    /// A wizard page: its name and description fill the wizard's header.
    /// </summary>
    public class UserControl_Base : UserControl
    {
        public string ControlName { get; set; }

        public string ControlDescription { get; set; }

        public virtual void VisibleBefore() { }

        public virtual void VisibleAfter() { }

        public virtual void Do() { }
    }
}
