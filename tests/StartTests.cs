/*
 * Checks a fresh window's title, its single main and sheet tabs, the empty queue, the unfetched
 * authorization label and the presence of every listed button caption.
 */
using System.Linq;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainWindowOpensWithItsTabsButtonsAndEmptyQueue()
    {
        MainForm form = Ui.NewWindow();
        try
        {
            Assert.Equal("天逸视频传输助手", form.Text);
            Assert.Equal("主表格 1", Ui.Get<TabControl>(form, "mainTableTabs").TabPages.Cast<TabPage>().Single().Text);
            Assert.Equal("子表格 1", Ui.Get<TabControl>(form, "sheetGroupTabs").TabPages.Cast<TabPage>().Single().Text);
            Assert.Empty(Ui.Get<ListView>(form, "filesView").Items);
            Assert.Equal("授权剩余：未获取", Ui.Get<Label>(form, "authorizationRemainingLabel").Text);
            string[] buttons = Ui.Controls<Button>(form).Select(b => b.Text).ToArray();
            // Superset passes when the form's captions include all of these. Extra buttons are
            // allowed, and nested ones count because Ui.Controls recurses.
            Assert.Superset(new[] { "打开浏览器", "选择浏览器", "恢复 Chrome", "读取飞书选区", "选择多个文件", "绑定飞书当前格", "开始上传当前子表格", "批量上传", "暂停", "继续", "停止", "确认此文件已完成" }.ToList().ToHashSet(), buttons.ToHashSet());
        }
        finally { form.Close(); }
    }
}
