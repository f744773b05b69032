/*
 * An empty user control whose constructor only runs the designer setup, which creates a component
 * container.
 */
namespace ZalriTix_Library.Views
{
    /// <summary>
    /// 同期、更新がマイページ上で選択された際に表示される、Userctrlオブジェクト。
    /// </summary>
    public partial class syncView : System.Windows.Forms.UserControl
    {
        public syncView()
        {
            InitializeComponent();
        }
    }
}
