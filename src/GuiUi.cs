using System;
using System.Windows.Forms;

namespace GaltaLia
{
    /*
     * 진행창의 질문들. Extractor 는 일하는 스레드에서 묻기 때문에, 창은 모두 진행창의 스레드에서 띄운다.
     */
    sealed class GuiUi : IExtractUi
    {
        readonly Form _owner;

        public GuiUi(Form owner) { _owner = owner; }

        public string AskPassword(string archive, bool wrongBefore)
        {
            return OnUi(() =>
            {
                using (var d = new PasswordDialog(archive, wrongBefore))
                {
                    return d.ShowDialog(_owner) == DialogResult.OK ? d.Password : null;
                }
            });
        }

        public ConflictAction AskConflict(string target, out bool applyAll)
        {
            bool all = false;
            ConflictAction a = OnUi(() =>
            {
                using (var d = new ConflictDialog(target))
                {
                    d.ShowDialog(_owner);
                    all = d.ApplyAll;
                    return d.Choice;
                }
            });
            applyAll = all;
            return a;
        }

        public void Warn(string message)
        {
            OnUi(() => MessageBox.Show(_owner, message, "보따리", MessageBoxButtons.OK, MessageBoxIcon.Warning));
        }

        /// <summary>
        /// Runs f on the window's thread and waits for it; called on that thread already, it just
        /// runs.
        /// </summary>
        T OnUi<T>(Func<T> f)
        {
            return _owner.InvokeRequired ? (T)_owner.Invoke(f) : f();
        }
    }
}
