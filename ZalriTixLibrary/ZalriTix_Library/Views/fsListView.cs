/*
 * An empty user control whose constructor only runs its 412 by 536 designer layout.
 */
namespace ZalriTix_Library.Views
{
    /// <summary>
    /// 画像転送済、移動済、エクスポート済が選択された際に使用します。
    /// </summary>
    public partial class fsListView : System.Windows.Forms.UserControl
    {
        public fsListView()
        {
            InitializeComponent();
        }
    }
}
