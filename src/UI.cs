using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
    /// <summary>
    /// Visual styles a button can be drawn with.
    /// </summary>
    public enum ButtonKind { Primary, Secondary, Ghost, Danger, DangerGhost }

    /// <summary>
    /// Icons a dialog can show.
    /// </summary>
    public enum DialogIcon { Info, Question, Warning, Danger, Success, Logo }
}
