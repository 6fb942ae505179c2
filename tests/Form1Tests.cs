using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EVVETIA.Tests
{
    [Collection("receiver")]
    public class Form1Tests
    {
        [Fact]
        public void PrintlnAndShowDebugErrorWriteToTheLog()
        {
            using (Form1 form = new Form1())
            {
                IntPtr handle = form.Handle;
                Form1.Println("hello log");
                Form1.ShowDebugError(new InvalidOperationException("broken frame"));
                Thread driver = new Thread(() => Form1.Println("from a driver thread"));
                driver.Start();
                driver.Join();
                Application.DoEvents();

                string log = form.Controls[0].Text;
                Assert.Contains("hello log", log);
                Assert.Contains("broken frame", log);
                Assert.Contains("from a driver thread", log);
            }
        }
    }
}
