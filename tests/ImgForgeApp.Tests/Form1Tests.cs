using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApp1;
using Xunit;

namespace ImgForgeApp.Tests
{
    /// <summary>
    /// Drives the real window under a display. Pickers, prompts and the preview are checked by
    /// hand; one test closes the error box it expects.
    /// </summary>
    public class Form1Tests
    {
        [Fact]
        public void RunListsOneRowPerFileAndEndsWithSummary()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            TestImages.Write(Path.Combine(input, "b.jpg"), 600, 400);
            using var form = OpenForm();

            Run(form, input);

            Assert.Equal(2, Field<ListView>(form, "_lvLog").Items.Count);
            Assert.StartsWith("完成：总数 2，成功 2，失败 0", Field<Label>(form, "_lblStatus").Text);
        }

        [Fact]
        public void ChosenInputSetsDefaultOutputFolder()
        {
            var input = TestImages.NewFolder();
            var file = Path.Combine(input, "a.png");
            File.WriteAllText(file, string.Empty);
            Directory.CreateDirectory(Path.Combine(input, "sub"));
            File.WriteAllText(Path.Combine(input, "sub", "b.jpg"), string.Empty);
            using var form = OpenForm();
            var inputBox = Field<TextBox>(form, "_txtInputPath");
            var outputBox = Field<TextBox>(form, "_txtOutputPath");

            inputBox.Text = input;
            Assert.Equal(input + "_new", outputBox.Text);
            // The count includes sub/b.jpg, so it is recursive; the files are empty, so only their
            // extensions matter.
            Assert.StartsWith("已选择目录：图片 2 个", Field<Label>(form, "_lblStatus").Text);

            // A file input gets the same default as its containing folder.
            inputBox.Text = file;
            Assert.Equal(input + "_new", outputBox.Text);

            inputBox.Text = input;
            // Overwriting makes the output folder the input itself.
            Field<RadioButton>(form, "_rbOverwrite").Checked = true;
            Assert.Equal(input, outputBox.Text);
        }

        [Fact]
        public void ColumnClickSortsRowsByStoredResultAndReversesOnSecondClick()
        {
            var input = TestImages.NewFolder();
            TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            TestImages.Write(Path.Combine(input, "b.png"), 300, 400);
            TestImages.Write(Path.Combine(input, "c.jpg"), 500, 400);
            using var form = OpenForm();
            Run(form, input);
            var list = Field<ListView>(form, "_lvLog");
            // OnColumnClick is protected; invoking it raises ColumnClick as a header click would.
            var clickColumn = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
            long[] Column(Func<CompressionItemResult, long> value) =>
                list.Items.Cast<ListViewItem>().Select(item => value((CompressionItemResult)item.Tag)).ToArray();

            // Rows start sorted by bytes before, largest first.
            Assert.Equal(Column(r => r.BytesBefore).OrderByDescending(v => v), Column(r => r.BytesBefore));

            // Column 2 is already the sort column, so clicking it reverses the order to ascending.
            clickColumn.Invoke(list, new object[] { new ColumnClickEventArgs(2) });
            Assert.Equal(Column(r => r.BytesBefore).OrderBy(v => v), Column(r => r.BytesBefore));

            // Clicking a different column, bytes after, sorts it largest first.
            clickColumn.Invoke(list, new object[] { new ColumnClickEventArgs(3) });
            Assert.Equal(Column(r => r.BytesAfter).OrderByDescending(v => v), Column(r => r.BytesAfter));
        }

        [Fact]
        public void OutputFolderThatCannotBeCreatedIsReportedAndNothingRuns()
        {
            var input = TestImages.NewFolder();
            var file = TestImages.Write(Path.Combine(input, "a.png"), 600, 400);
            using var form = OpenForm();
            var captions = new List<string>();
            // Every 100 ms this closes each open window other than the form and keeps its caption,
            // so the expected error box cannot stall the run.
            using var closer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            closer.Tick += (_, __) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                {
                    captions.Add(dialog.Text);
                    dialog.Close();
                }
            };

            // The output folder would sit under a file, so it cannot be created.
            Run(form, input, output: Path.Combine(file, "out"));

            Assert.Equal(new[] { "错误" }, captions);
            Assert.Empty(Field<ListView>(form, "_lvLog").Items);
        }

        private static Form1 OpenForm()
        {
            // Application.Run installs this context in the program; Progress<T> and the awaits in
            // Form1 post back to the window through it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new Form1();
            form.Show();
            return form;
        }

        private static void Run(Form1 form, string input, string? output = null)
        {
            Field<TextBox>(form, "_txtInputPath").Text = input;
            if (output != null)
            {
                Field<TextBox>(form, "_txtOutputPath").Text = output;
            }

            Field<Button>(form, "_btnStart").PerformClick();
            var watch = Stopwatch.StartNew();
            // Pumps the window's messages so the run's posted continuations and progress reports
            // execute; stops after two minutes rather than hang.
            while (Field<bool>(form, "_isRunning") && watch.Elapsed < TimeSpan.FromMinutes(2))
            {
                Application.DoEvents();
            }

            // Whatever the run left queued for the window runs too, as it would in the program.
            var settle = Stopwatch.StartNew();
            // Keeps pumping for half a second after the flag clears.
            while (settle.ElapsedMilliseconds < 500)
            {
                Application.DoEvents();
            }
        }

        private static T Field<T>(Form1 form, string name)
        {
            // Private fields are read by name, so renaming one in Form1 fails these tests only
            // when they run.
            return (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        }
    }
}
