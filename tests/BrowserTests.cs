using System.Linq;
using System.Windows.Forms;
using FeishuBatchAttachmentUploader;
using Xunit;

public class BrowserTests
{
    [Fact]
    public void UploadCurrentSheetGroupFillsTheCellsInOrder()
    {
        string url = Sheet.NewUrl();
        MainForm form = Sheet.OpenWindow(url);
        try
        {
            Sheet.Queue(form, Ui.TempFile("first.mp4", 2000000), Ui.TempFile("second.mp4", 1000));
            Ui.Get<TextBox>(form, "startCellInput").Text = "'My Sheet'!B2";
            Ui.Click(form, "startButton");
            Assert.Equal(new[] { "完成", "完成" }, Ui.Rows(form, 3));
            var cells = Sheet.Cells(url, "My Sheet");
            Assert.Equal("first.mp4", cells["B2"]);
            Assert.Equal("second.mp4", cells["B3"]);
        }
        finally { form.Close(); }
    }
}
