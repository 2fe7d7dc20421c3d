/*
 * Names the nine kinds a button can be, from Ghost to Success.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dorteria
{
    enum ButtonKind { Ghost, Primary, Tab, Chip, Play, Window, Close, Link, Success }
}
