/*
 * Builds a Windows Forms front end in code for batch image compression and drives one run at a
 * time through ImageCompressionService. The user picks a single file or a folder, an output mode,
 * a format, a resize preset and a quality value. Text-box and dialog handlers keep three fields in
 * sync: _inputPath, _inputKind and _outputPath. A run validates those fields, asks the service for
 * the file list and jobs, then awaits CompressAsync. Progress reports add rows to a sortable
 * ListView, and double-clicking a row opens a side-by-side preview. The constructor must run
 * InitializeComponent, then BuildUi, then UpdateControlStates, because the handlers rely on
 * controls that BuildUi creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    /// <summary>
    /// Main window. Every control is created by hand in the Build* methods rather than by the
    /// designer, so the control fields below are only assigned once BuildUi has run.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// One service instance serves two callers: UpdateInputSummary uses it to preview a folder,
        /// and StartCompressionAsync uses it for the real scan and the compression.
        /// </summary>
        private readonly ImageCompressionService _compressionService = new ImageCompressionService();
        /// <summary>
        /// Lives as long as the form. In the code shown, only OnFormClosing cancels it, and every
        /// run passes this same token to CompressAsync.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Starts as Folder until a path is chosen. It decides how GetDefaultOutputDirectory,
        /// ValidateInputs and UpdateInputSummary treat _inputPath, and it is passed to the service.
        /// </summary>
        private InputKind _inputKind = InputKind.Folder;
        private string _inputPath = string.Empty;
        /// <summary>
        /// The output text box's TextChanged handler reassigns this field with trimmed text. Any
        /// write to _txtOutputPath.Text, typed or set in code, therefore ends up here.
        /// </summary>
        private string _outputPath = string.Empty;
        /// <summary>
        /// Set only inside StartCompressionAsync's try block. It blocks a second run and, through
        /// UpdateControlStates, disables the editing controls.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Byte total of the current input. UpdateInputSummary recomputes it on selection, and
        /// StartCompressionAsync recomputes it again just before each run.
        /// </summary>
        private long _selectedInputTotalBytes;
        private int _selectedSortColumn = 2; // Default sort by original file size
        /// <summary>
        /// Used together with _selectedSortColumn to build each LogListViewComparer.
        /// OnLogColumnClick flips it or resets it.
        /// </summary>
        private SortOrder _selectedSortOrder = SortOrder.Descending;

        /// <summary>
        /// These fields are null until the Build* method that creates them runs. Most helpers check
        /// for null first, while StartCompressionAsync, BuildOptions and ValidateInputs expect
        /// BuildUi to have run already.
        /// </summary>
        private TextBox? _txtInputPath;
        private Button? _btnSelectFile;
        private Button? _btnSelectFolder;
        private RadioButton? _rbOverwrite;
        private RadioButton? _rbOutputToNew;
        private ComboBox? _cmbOutputFormat;
        private ComboBox? _cmbResizeWidth;
        private Panel? _pnlCustomResize;
        private NumericUpDown? _numCustomWidth;
        private NumericUpDown? _numCustomHeight;
        private TextBox? _txtOutputPath;
        private Button? _btnSelectOutputFolder;
        private Button? _btnOpenOutputFolder;
        private TrackBar? _trkCompressionRate;
        private Label? _lblCompressionRateValue;
        private CheckBox? _chkKeepSmallerOnly;
        private Button? _btnStart;
        private ProgressBar? _progressBar;
        private Label? _lblStatus;
        private Label? _lblSizeSummary;
        private ListView? _lvLog;
        /// <summary>
        /// Created in InitializeComponent and released in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer? components;

        /// <summary>
        /// BuildUi replaces the form title and adds all controls. UpdateControlStates then sets the
        /// starting enabled and visible flags, such as hiding the custom-size panel because the
        /// resize preset starts at index 0.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            BuildUi();
            UpdateControlStates();
        }

        /// <summary>
        /// Cancels before base.OnFormClosing raises the FormClosing event, so any CompressAsync
        /// still using the token sees cancellation while the form closes. The source is then
        /// disposed right away.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Lays out the window as a single-column table. The four upper groups size to their
        /// content, and the last row gets all remaining height so the result list grows with the
        /// window.
        /// </summary>
        private void BuildUi()
        {
            Text = "ImgForge 图片压缩工具";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 680);

            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(12)
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The only percentage row, which makes row 4 (the log) stretch as the window resizes.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(mainLayout);

            // The cell indices must match the RowStyles order above. Row 4 is the stretching one,
            // so the result group has to stay at index 4.
            mainLayout.Controls.Add(BuildInputGroup(), 0, 0);
            mainLayout.Controls.Add(BuildOutputGroup(), 0, 1);
            mainLayout.Controls.Add(BuildOptionsGroup(), 0, 2);
            mainLayout.Controls.Add(BuildActionGroup(), 0, 3);
            mainLayout.Controls.Add(BuildResultGroup(), 0, 4);
        }

        /// <summary>
        /// Places the path text box across all three columns of row 0. The two buttons go in
        /// columns 1 and 2 of row 1, and because column 0 takes the 100% width the buttons sit at
        /// the right edge.
        /// </summary>
        private Control BuildInputGroup()
        {
            var group = new GroupBox
            {
                Text = "输入源（可粘贴文件或文件夹路径）",
                Dock = DockStyle.Top,
                AutoSize = true
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(8),
                AutoSize = true
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _txtInputPath = new TextBox { Dock = DockStyle.Fill, ReadOnly = false };
            _btnSelectFile = new Button { Text = "选择单文件", AutoSize = true };
            _btnSelectFolder = new Button { Text = "选择文件夹", AutoSize = true };

            _btnSelectFile.Click += (_, __) => SelectInputFile();
            _btnSelectFolder.Click += (_, __) => SelectInputFolder();
            // Two handlers with different rules. TextChanged acts only once the typed path exists
            // on disk, while Leave also classifies a path that does not exist yet, using its
            // extension.
            _txtInputPath.TextChanged += (_, __) => OnInputPathTextChanged();
            _txtInputPath.Leave += (_, __) => OnInputPathLeave();

            panel.Controls.Add(_txtInputPath, 0, 0);
            panel.SetColumnSpan(_txtInputPath, 3);
            panel.Controls.Add(_btnSelectFile, 1, 1);
            panel.Controls.Add(_btnSelectFolder, 2, 1);

            group.Controls.Add(panel);
            return group;
        }

        /// <summary>
        /// Builds six rows: the two mode radio buttons, the format combo, the resize combo, the
        /// hidden custom-size panel, and an output row holding the open button, path box and browse
        /// button.
        /// </summary>
        private Control BuildOutputGroup()
        {
            var group = new GroupBox
            {
                Text = "输出设置",
                Dock = DockStyle.Top,
                AutoSize = true
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                RowCount = 6,
                Padding = new Padding(8),
                AutoSize = true
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Both radio buttons share one parent panel, so WinForms keeps them mutually
            // exclusive. A switch raises CheckedChanged on both, which means the handlers below
            // run twice per toggle.
            _rbOverwrite = new RadioButton { Text = "覆盖原文件/目录", Checked = false, AutoSize = true };
            _rbOutputToNew = new RadioButton { Text = "输出到新目录（镜像原结构）", Checked = true, AutoSize = true };
            _txtOutputPath = new TextBox { Dock = DockStyle.Fill, ReadOnly = false };
            var outputFormatLabel = new Label
            {
                Text = "输出格式：",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0)
            };
            _cmbOutputFormat = new ComboBox
            {
                Dock = DockStyle.Left,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 220
            };
            // Order matters: BuildOptions maps SelectedIndex 1 to Webp and treats any other index
            // as KeepOriginal.
            _cmbOutputFormat.Items.Add("保持原格式（PNG/JPEG）");
            _cmbOutputFormat.Items.Add("转换为 WebP");
            _cmbOutputFormat.SelectedIndex = 0;
            var resizeLabel = new Label
            {
                Text = "Web尺寸：",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0)
            };
            _cmbResizeWidth = new ComboBox
            {
                Dock = DockStyle.Left,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 220
            };
            // The item texts are parsed. ParseResizeWidth reads the number before the first space,
            // for example 768 from the second item, while the first and last items are recognised
            // by their text prefix. Renaming an item therefore changes the resize result.
            _cmbResizeWidth.Items.Add("保留原尺寸（默认）");
            _cmbResizeWidth.Items.Add("768 (手机)");
            _cmbResizeWidth.Items.Add("1024 (平板/小屏PC)");
            _cmbResizeWidth.Items.Add("1200 (标准PC)");
            _cmbResizeWidth.Items.Add("1440 (大屏)");
            _cmbResizeWidth.Items.Add("1920 (超大屏)");
            _cmbResizeWidth.Items.Add("自定义（宽或高，等比）");
            _cmbResizeWidth.SelectedIndex = 0;

            // Starts hidden. UpdateControlStates shows it only while the custom item is selected,
            // and it does so even during a run.
            _pnlCustomResize = new Panel { Dock = DockStyle.Fill, AutoSize = true, Visible = false };
            var customPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false
            };
            var customWidthLabel = new Label
            {
                Text = "宽(px，0=不限):",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0)
            };
            // A value of 0 means that side has no limit. ValidateInputs rejects custom mode only
            // when both width and height are 0.
            _numCustomWidth = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 20000,
                Value = 0,
                Width = 90
            };
            var customHeightLabel = new Label
            {
                Text = "高(px，0=不限):",
                AutoSize = true,
                Margin = new Padding(12, 8, 6, 0)
            };
            _numCustomHeight = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 20000,
                Value = 0,
                Width = 90
            };
            var customHint = new Label
            {
                Text = "填一个即可；都填则限制在框内等比缩小",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(12, 8, 0, 0)
            };
            customPanel.Controls.Add(customWidthLabel);
            customPanel.Controls.Add(_numCustomWidth);
            customPanel.Controls.Add(customHeightLabel);
            customPanel.Controls.Add(_numCustomHeight);
            customPanel.Controls.Add(customHint);
            _pnlCustomResize.Controls.Add(customPanel);
            _btnSelectOutputFolder = new Button { Text = "选择输出目录", AutoSize = true };
            _btnOpenOutputFolder = new Button { Text = "打开输出目录", AutoSize = true };

            _rbOverwrite.CheckedChanged += (_, __) =>
            {
                RefreshDefaultOutputPath();
                UpdateControlStates();
            };
            _rbOutputToNew.CheckedChanged += (_, __) =>
            {
                RefreshDefaultOutputPath();
                UpdateControlStates();
            };
            _cmbResizeWidth.SelectedIndexChanged += (_, __) => UpdateControlStates();
            // The only place _outputPath picks up typed text. The dialogs and default-path helpers
            // also write the text box, so this handler runs for them too and trims again.
            _txtOutputPath.TextChanged += (_, __) => _outputPath = (_txtOutputPath?.Text ?? string.Empty).Trim();
            _btnSelectOutputFolder.Click += (_, __) => SelectOutputFolder();
            _btnOpenOutputFolder.Click += (_, __) => OpenOutputFolder();

            panel.Controls.Add(_rbOverwrite, 0, 0);
            panel.SetColumnSpan(_rbOverwrite, 3);
            panel.Controls.Add(_rbOutputToNew, 0, 1);
            panel.SetColumnSpan(_rbOutputToNew, 3);
            panel.Controls.Add(outputFormatLabel, 0, 2);
            panel.Controls.Add(_cmbOutputFormat, 1, 2);
            panel.SetColumnSpan(_cmbOutputFormat, 2);
            panel.Controls.Add(resizeLabel, 0, 3);
            panel.Controls.Add(_cmbResizeWidth, 1, 3);
            panel.SetColumnSpan(_cmbResizeWidth, 2);
            panel.Controls.Add(_pnlCustomResize, 0, 4);
            panel.SetColumnSpan(_pnlCustomResize, 3);
            panel.Controls.Add(_txtOutputPath, 1, 5);
            panel.Controls.Add(_btnSelectOutputFolder, 2, 5);
            // The open button sits in column 0 of the output row, under the labels. The path box
            // takes the stretching column 1, and the browse button takes column 2.
            panel.Controls.Add(_btnOpenOutputFolder, 0, 5);

            group.Controls.Add(panel);
            return group;
        }

        /// <summary>
        /// Quality is a single 1–100 value shared by all files. BuildOptions passes it on as
        /// CompressionRate.
        /// </summary>
        private Control BuildOptionsGroup()
        {
            var group = new GroupBox
            {
                Text = "压缩参数",
                Dock = DockStyle.Top,
                AutoSize = true
            };

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(8)
            };

            var compressionRateLabel = new Label { Text = "统一质量(1-100，越小压缩越强):", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
            // The range 1–100 with a starting value of 80 matches the label text below.
            // BuildOptions falls back to 80 only if this control was never created.
            _trkCompressionRate = new TrackBar
            {
                Minimum = 1,
                Maximum = 100,
                Value = 80,
                TickFrequency = 5,
                SmallChange = 1,
                LargeChange = 5,
                Width = 220
            };
            _lblCompressionRateValue = new Label { Text = "80", AutoSize = true, Margin = new Padding(6, 8, 0, 0) };
            _trkCompressionRate.ValueChanged += (_, __) =>
            {
                _lblCompressionRateValue.Text = _trkCompressionRate.Value.ToString();
            };

            // Checked by default. Its state is copied unchanged into
            // CompressionOptions.KeepSmallerOnly.
            _chkKeepSmallerOnly = new CheckBox
            {
                Text = "仅保留更小结果（避免压缩后体积变大）",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(20, 8, 0, 0)
            };

            panel.Controls.Add(compressionRateLabel);
            panel.Controls.Add(_trkCompressionRate);
            panel.Controls.Add(_lblCompressionRateValue);
            panel.Controls.Add(_chkKeepSmallerOnly);

            group.Controls.Add(panel);
            return group;
        }

        /// <summary>
        /// Unlike the other groups this returns the table itself, with no GroupBox. The start
        /// button and the stretching progress bar share row 0, and the two status labels span rows
        /// 1 and 2.
        /// </summary>
        private Control BuildActionGroup()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(0, 8, 0, 8),
                AutoSize = true,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };

            _btnStart = new Button { Text = "开始压缩", AutoSize = true };
            // The async lambda becomes an async void event handler. StartCompressionAsync catches
            // failures from the scan onward and shows them in the status label and a message box.
            _btnStart.Click += async (_, __) => await StartCompressionAsync();

            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 24
            };

            _lblStatus = new Label
            {
                Text = "请选择输入源并设置输出目录。",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            // The starting "--" placeholders match what UpdateSizeSummary writes for a null value.
            _lblSizeSummary = new Label
            {
                Text = "原总大小：--    压缩后总大小：--",
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };

            panel.Controls.Add(_btnStart, 0, 0);
            panel.Controls.Add(_progressBar, 1, 0);
            panel.Controls.Add(_lblStatus, 0, 1);
            panel.SetColumnSpan(_lblStatus, 2);
            panel.Controls.Add(_lblSizeSummary, 0, 2);
            panel.SetColumnSpan(_lblSizeSummary, 2);

            return panel;
        }

        /// <summary>
        /// The group docks Fill so it takes the stretching last row of mainLayout.
        /// </summary>
        private Control BuildResultGroup()
        {
            var group = new GroupBox
            {
                Text = "执行结果",
                Dock = DockStyle.Fill
            };

            _lvLog = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            // Column order is fixed. Indices 0–7 must match both the SubItems order in
            // AppendLogItem and the branches in LogListViewComparer.Compare.
            _lvLog.Columns.Add("文件", 320);
            _lvLog.Columns.Add("尺寸", 150);
            _lvLog.Columns.Add("原大小", 110);
            _lvLog.Columns.Add("新大小", 110);
            _lvLog.Columns.Add("压缩量", 110);
            _lvLog.Columns.Add("质量变化率", 90);
            _lvLog.Columns.Add("状态", 180);
            _lvLog.Columns.Add("预览", 60);

            _lvLog.ColumnClick += OnLogColumnClick;
            _lvLog.DoubleClick += OnLogItemDoubleClick;
            // The comparer is set at creation, so rows are sorted by original size, descending,
            // from the first append onward.
            _lvLog.ListViewItemSorter = new LogListViewComparer(_selectedSortColumn, _selectedSortOrder);

            group.Controls.Add(_lvLog);
            return group;
        }

        /// <summary>
        /// Picks one file. Setting _txtInputPath.Text triggers OnInputPathTextChanged only when the
        /// text actually changes, so the kind, output path and summary are also set here
        /// explicitly. Re-selecting the same file still refreshes them, and only this method calls
        /// UpdateControlStates.
        /// </summary>
        private void SelectInputFile()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "图片文件|*.png;*.jpg;*.jpeg|所有文件|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            _inputKind = InputKind.SingleFile;
            _inputPath = dialog.FileName;
            if (_txtInputPath != null)
            {
                _txtInputPath.Text = _inputPath;
            }

            // Replaces any output folder chosen earlier, because every new input selection resets
            // the output to its default.
            _outputPath = GetDefaultOutputDirectory(_inputPath, _inputKind, IsOverwriteOutputMode());
            if (_txtOutputPath != null)
            {
                _txtOutputPath.Text = _outputPath;
            }
            UpdateInputSummary();
            UpdateControlStates();
        }

        /// <summary>
        /// Runs on every keystroke and on every programmatic Text change. File.Exists is checked
        /// before Directory.Exists. A path matching neither, such as one still being typed, leaves
        /// _inputKind, the output path and the status from the previous valid path in place.
        /// </summary>
        private void OnInputPathTextChanged()
        {
            _inputPath = _txtInputPath != null ? _txtInputPath.Text.Trim() : string.Empty;
            // Clearing the box empties _inputPath and resets the status, but leaves _outputPath
            // and the output box unchanged.
            if (string.IsNullOrWhiteSpace(_inputPath))
            {
                UpdateInputSummary();
                return;
            }

            if (File.Exists(_inputPath))
            {
                _inputKind = InputKind.SingleFile;
                _outputPath = GetDefaultOutputDirectory(_inputPath, _inputKind, IsOverwriteOutputMode());
                if (_txtOutputPath != null)
                {
                    _txtOutputPath.Text = _outputPath;
                }
                UpdateInputSummary();
                return;
            }

            if (Directory.Exists(_inputPath))
            {
                _inputKind = InputKind.Folder;
                _outputPath = GetDefaultOutputDirectory(_inputPath, _inputKind, IsOverwriteOutputMode());
                if (_txtOutputPath != null)
                {
                    _txtOutputPath.Text = _outputPath;
                }
                UpdateInputSummary();
            }
        }

        /// <summary>
        /// Commits the typed path when focus leaves the box, even if it does not exist. A missing
        /// path ending in .png, .jpg or .jpeg counts as SingleFile and anything else as Folder. For
        /// example, a missing C:\pics\a.JPG gives SingleFile and a new-folder default of
        /// C:\pics_new. UpdateInputSummary then reports that the path is missing.
        /// </summary>
        private void OnInputPathLeave()
        {
            var text = _txtInputPath != null ? _txtInputPath.Text.Trim() : string.Empty;
            _inputPath = text;
            if (string.IsNullOrWhiteSpace(text))
            {
                UpdateInputSummary();
                return;
            }

            if (File.Exists(text))
            {
                _inputKind = InputKind.SingleFile;
            }
            else if (Directory.Exists(text))
            {
                _inputKind = InputKind.Folder;
            }
            else
            {
                var ext = Path.GetExtension(text);
                if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    _inputKind = InputKind.SingleFile;
                }
                else
                {
                    _inputKind = InputKind.Folder;
                }
            }

            // Unconditional, so leaving the input box always replaces a custom output folder with
            // the computed default.
            _outputPath = GetDefaultOutputDirectory(_inputPath, _inputKind, IsOverwriteOutputMode());
            if (_txtOutputPath != null)
            {
                _txtOutputPath.Text = _outputPath;
            }
            UpdateInputSummary();
        }

        /// <summary>
        /// Same sequence as SelectInputFile, but for a folder. The explicit calls cover
        /// re-selecting the same path, where TextChanged does not fire.
        /// </summary>
        private void SelectInputFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "选择要压缩的图片文件夹（会递归子目录）"
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            _inputKind = InputKind.Folder;
            _inputPath = dialog.SelectedPath;
            if (_txtInputPath != null)
            {
                _txtInputPath.Text = _inputPath;
            }

            _outputPath = GetDefaultOutputDirectory(_inputPath, _inputKind, IsOverwriteOutputMode());
            if (_txtOutputPath != null)
            {
                _txtOutputPath.Text = _outputPath;
            }
            UpdateInputSummary();
            UpdateControlStates();
        }

        /// <summary>
        /// Returns false before the radio button exists, so calls made during construction compute
        /// new-folder defaults.
        /// </summary>
        private bool IsOverwriteOutputMode()
        {
            return _rbOverwrite != null && _rbOverwrite.Checked;
        }

        /// <summary>
        /// Called when the output mode toggles. With no input path the output box is left as it is;
        /// otherwise it is overwritten with the default for the new mode.
        /// </summary>
        private void RefreshDefaultOutputPath()
        {
            if (string.IsNullOrWhiteSpace(_inputPath))
            {
                return;
            }

            _outputPath = GetDefaultOutputDirectory(_inputPath, _inputKind, IsOverwriteOutputMode());
            if (_txtOutputPath != null)
            {
                _txtOutputPath.Text = _outputPath;
            }
        }

        /// <summary>
        /// Worked examples. Overwrite mode with file C:\img\a.png gives C:\img, and with folder
        /// C:\img\ gives C:\img. New-folder mode with file C:\img\a.png gives C:\img_new, and with
        /// folder C:\img\ gives C:\img_new. A relative file name with no directory gives an empty
        /// string in new-folder mode.
        /// </summary>
        private static string GetDefaultOutputDirectory(string inputPath, InputKind inputKind, bool overwriteOriginal)
        {
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                return string.Empty;
            }

            if (overwriteOriginal)
            {
                if (inputKind == InputKind.SingleFile)
                {
                    return Path.GetDirectoryName(inputPath) ?? string.Empty;
                }

                // Trailing separators are trimmed so the result matches the form without a
                // trailing slash.
                return inputPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            if (inputKind == InputKind.SingleFile)
            {
                var parent = Path.GetDirectoryName(inputPath);
                if (string.IsNullOrWhiteSpace(parent))
                {
                    return string.Empty;
                }

                return parent + "_new";
            }

            // The trim comes before the suffix. Without it, C:\img\ would become C:\img\_new, a
            // subfolder inside the input rather than a sibling folder.
            return inputPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "_new";
        }

        /// <summary>
        /// Sets a custom output folder. A later input change or mode switch replaces it again
        /// through the default-path code.
        /// </summary>
        private void SelectOutputFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "选择压缩输出目录"
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            _outputPath = dialog.SelectedPath;
            if (_txtOutputPath != null)
            {
                _txtOutputPath.Text = _outputPath;
            }
            UpdateControlStates();
        }

        /// <summary>
        /// Both checks show an information box and stop, so Explorer is only started for a folder
        /// that exists. In overwrite mode this is the input folder, or the file's parent folder.
        /// </summary>
        private void OpenOutputFolder()
        {
            if (string.IsNullOrWhiteSpace(_outputPath))
            {
                MessageBox.Show(this, "请先设置输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(_outputPath))
            {
                MessageBox.Show(this, "输出目录不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The path is wrapped in quotes so a path containing spaces reaches Explorer as a
            // single argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + _outputPath + "\"");
        }

        private async System.Threading.Tasks.Task StartCompressionAsync()
        {
            // The start button is disabled during a run, and this flag also stops a second call
            // from starting a run while the first is still awaiting.
            if (_isRunning)
            {
                return;
            }

            if (!ValidateInputs())
            {
                return;
            }

            // In overwrite mode the user must answer Yes before anything is scanned or changed.
            // Any other answer returns without touching state.
            if (_rbOverwrite.Checked)
            {
                var confirm = MessageBox.Show(
                    this,
                    "覆盖模式会直接替换原文件，是否继续？",
                    "确认覆盖",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }

            try
            {
                // Set inside the try so the finally block always clears it and re-enables the
                // controls, including on the early return when no files are found.
                _isRunning = true;
                UpdateControlStates();

                _lvLog.Items.Clear();
                _lblStatus.Text = "正在扫描文件...";

                // Runs synchronously on the UI thread, so a large folder tree freezes the window
                // during the scan. UpdateInputSummary makes the same call.
                var files = _compressionService.CollectImageFiles(_inputPath, _inputKind);
                if (files.Count == 0)
                {
                    _lblStatus.Text = "未找到可压缩图片（仅支持 png/jpg/jpeg）。";
                    return;
                }

                // Recomputed from the list just scanned instead of reusing the selection-time
                // total, because files may have changed in between.
                _selectedInputTotalBytes = CalculateFilesTotalBytes(files);
                UpdateSizeSummary(_selectedInputTotalBytes, null);

                // Options are read from the controls once. The same object goes to BuildJobs and
                // to CompressAsync, so the controls, disabled during the run, cannot cause the two
                // to disagree.
                var options = BuildOptions();
                var jobs = _compressionService.BuildJobs(files, _inputKind, _inputPath, options);

                _progressBar.Minimum = 0;
                // The bar's range is the job count. Each report sets Value from Processed instead
                // of adding a step.
                _progressBar.Maximum = jobs.Count;
                _progressBar.Value = 0;

                // Progress<T> captures the UI synchronization context here, so this callback runs
                // on the UI thread and may update controls. Math.Min prevents the
                // ArgumentOutOfRangeException that a Processed value above jobs.Count would cause.
                var progress = new Progress<CompressionProgress>(p =>
                {
                    _progressBar.Value = Math.Min(_progressBar.Maximum, p.Processed);
                    _lblStatus.Text = $"处理中 {p.Processed}/{p.Total}，成功 {p.SuccessCount}，失败 {p.FailureCount}";
                    AppendLogItem(p.LastItemResult);
                });

                var summary = await _compressionService.CompressAsync(jobs, options, progress, _cancellationTokenSource.Token);
                // The last report is still queued behind this await; yielding lets it add its row
                // and status first, so the summary is not overwritten.
                await System.Threading.Tasks.Task.Yield();

                ShowSummary(summary);
            }
            catch (OperationCanceledException)
            {
                _lblStatus.Text = "操作已取消。";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "执行失败。";
                MessageBox.Show(this, ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isRunning = false;
                UpdateControlStates();
            }
        }

        /// <summary>
        /// Width comes from the preset number or the custom width, while height is non-zero only in
        /// custom mode. For example, the 1200 preset gives width 1200 and height 0, and custom with
        /// width 0 and height 800 gives 0 and 800. OutputRoot is _outputPath in both modes.
        /// </summary>
        private CompressionOptions BuildOptions()
        {
            return new CompressionOptions
            {
                CompressionRate = _trkCompressionRate != null ? _trkCompressionRate.Value : 80,
                OutputFormat = _cmbOutputFormat != null && _cmbOutputFormat.SelectedIndex == 1
                    ? OutputImageFormat.Webp
                    : OutputImageFormat.KeepOriginal,
                ResizeTargetWidth = ParseResizeWidth(),
                ResizeTargetHeight = ParseResizeHeight(),
                ResizeThresholdBytes = 0,
                OverwriteOriginal = _rbOverwrite.Checked,
                KeepSmallerOnly = _chkKeepSmallerOnly.Checked,
                OutputRoot = _outputPath
            };
        }

        /// <summary>
        /// Checks run in order: the input is present, the input exists for its current kind, the
        /// output folder (new-folder mode only), and finally the custom size. The first failure
        /// shows a message and returns false. In overwrite mode the output path is not checked.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(_inputPath))
            {
                MessageBox.Show(this, "请先选择输入文件或文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // A missing path that OnInputPathLeave classified by its extension fails here or in
            // the next check, depending on the kind it was given.
            if (_inputKind == InputKind.SingleFile && !File.Exists(_inputPath))
            {
                MessageBox.Show(this, "输入文件不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (_inputKind == InputKind.Folder && !Directory.Exists(_inputPath))
            {
                MessageBox.Show(this, "输入文件夹不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (_rbOutputToNew.Checked)
            {
                if (string.IsNullOrWhiteSpace(_outputPath))
                {
                    MessageBox.Show(this, "请选择输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                if (!Directory.Exists(_outputPath))
                {
                    // Validation has a side effect: in new-folder mode a missing output folder is
                    // created here, before any job runs. This runs before the try in
                    // StartCompressionAsync, so a folder that cannot be created is reported here.
                    try
                    {
                        Directory.CreateDirectory(_outputPath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
            }

            // Reached only once the input and output checks pass. Custom mode with both sizes at 0
            // would mean no resize at all, so it is rejected.
            if (IsCustomResizeMode() && ParseResizeWidth() <= 0 && ParseResizeHeight() <= 0)
            {
                MessageBox.Show(this, "自定义尺寸请至少填写宽度或高度其中一个。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saved bytes can be negative when the outputs are larger, and FormatSize keeps the minus
        /// sign. Example: 2,000,000 before and 1,500,000 after gives 500,000 saved and 25.00%.
        /// </summary>
        private void ShowSummary(CompressionSummary summary)
        {
            var saved = summary.BytesBefore - summary.BytesAfter;
            var ratio = summary.BytesBefore > 0
                ? saved * 100d / summary.BytesBefore
                : 0d;

            _lblStatus.Text =
                $"完成：总数 {summary.TotalCount}，成功 {summary.SuccessCount}，失败 {summary.FailureCount}，" +
                $"节省 {FormatSize(saved)} ({ratio:F2}%)。";
            UpdateSizeSummary(summary.BytesBefore, summary.BytesAfter);
        }

        /// <summary>
        /// A report without an item result adds no row, but the status line has already been
        /// updated by the progress callback. Example row values: 1,000 bytes before and 1,200 after
        /// give -200 saved and -20.00%.
        /// </summary>
        private void AppendLogItem(CompressionItemResult? result)
        {
            if (result == null)
            {
                return;
            }

            var sourceName = Path.GetFileName(result.SourcePath);
            var saved = result.BytesBefore - result.BytesAfter;
            var ratio = result.BytesBefore > 0
                ? saved * 100d / result.BytesBefore
                : 0d;

            var item = new ListViewItem(sourceName);
            // The Tag holds the full result. The comparer sorts numeric columns from it, and the
            // double-click preview reads the file paths from it.
            item.Tag = result;
            item.SubItems.Add($"{result.OriginalWidth}x{result.OriginalHeight} -> {result.OutputWidth}x{result.OutputHeight}");
            item.SubItems.Add(FormatSize(result.BytesBefore));
            item.SubItems.Add(FormatSize(result.BytesAfter));
            item.SubItems.Add(FormatSize(saved));
            item.SubItems.Add($"{ratio:F2}%");
            // There are three status outcomes: success that kept the original, plain success, and
            // failure showing the service's error message.
            item.SubItems.Add(result.Success ? (result.KeptOriginal ? "保留原文件" : "成功") : result.ErrorMessage);
            item.SubItems.Add("👁");

            _lvLog.Items.Add(item);

            // Sort the list
            _lvLog.Sort();

            // Runs after the sort, so it scrolls to the last row in sorted order, which is not
            // necessarily the row just added.
            _lvLog.EnsureVisible(_lvLog.Items.Count - 1);
        }

        /// <summary>
        /// Refreshes the status for the current path. A folder triggers a full recursive scan on
        /// the UI thread every time this runs. A mismatch between path and kind, or a missing path,
        /// falls through to the not-found message.
        /// </summary>
        private void UpdateInputSummary()
        {
            // The empty-path branch resets the byte total and the status but leaves the
            // size-summary label as it was.
            if (string.IsNullOrWhiteSpace(_inputPath))
            {
                _selectedInputTotalBytes = 0;
                _lblStatus.Text = "请选择输入源并设置输出目录。";
                return;
            }

            if (_inputKind == InputKind.SingleFile && File.Exists(_inputPath))
            {
                var fileInfo = new FileInfo(_inputPath);
                _selectedInputTotalBytes = fileInfo.Length;
                _lblStatus.Text = $"已选择文件：{Path.GetFileName(_inputPath)}，大小 {_selectedInputTotalBytes} 字节（{FormatSize(_selectedInputTotalBytes)}）。";
                UpdateSizeSummary(_selectedInputTotalBytes, null);
                return;
            }

            if (_inputKind == InputKind.Folder && Directory.Exists(_inputPath))
            {
                var files = _compressionService.CollectImageFiles(_inputPath, _inputKind);
                _selectedInputTotalBytes = CalculateFilesTotalBytes(files);
                _lblStatus.Text = $"已选择目录：图片 {files.Count} 个，总大小 {FormatSize(_selectedInputTotalBytes)}。";
                UpdateSizeSummary(_selectedInputTotalBytes, null);
                return;
            }

            _selectedInputTotalBytes = 0;
            _lblStatus.Text = "输入路径不存在，请重新选择。";
            UpdateSizeSummary(null, null);
        }

        /// <summary>
        /// Adds up the lengths of files that still exist and skips missing ones. An empty list
        /// gives 0.
        /// </summary>
        private static long CalculateFilesTotalBytes(IReadOnlyList<string> files)
        {
            long total = 0;
            for (var i = 0; i < files.Count; i++)
            {
                var filePath = files[i];
                if (File.Exists(filePath))
                {
                    total += new FileInfo(filePath).Length;
                }
            }

            return total;
        }

        /// <summary>
        /// Clicking the current sort column flips the order. Clicking another column starts it
        /// descending. Example: two clicks on column 3 sort it descending, then ascending.
        /// </summary>
        private void OnLogColumnClick(object? sender, ColumnClickEventArgs e)
        {
            if (_selectedSortColumn == e.Column)
            {
                _selectedSortOrder = _selectedSortOrder == SortOrder.Ascending
                    ? SortOrder.Descending
                    : SortOrder.Ascending;
            }
            else
            {
                _selectedSortColumn = e.Column;
                _selectedSortOrder = SortOrder.Descending; // Default to descending
            }

            // A new comparer is created because its column and order are readonly and fixed at
            // construction.
            _lvLog.ListViewItemSorter = new LogListViewComparer(_selectedSortColumn, _selectedSortOrder);
            _lvLog.Sort();
        }

        /// <summary>
        /// Only the first selected row is used. Failed rows and rows whose source or target file no
        /// longer exists show a message instead of the preview.
        /// </summary>
        private void OnLogItemDoubleClick(object? sender, EventArgs e)
        {
            if (_lvLog.SelectedItems.Count == 0)
            {
                return;
            }

            var item = _lvLog.SelectedItems[0];
            var result = item.Tag as CompressionItemResult;
            if (result == null)
            {
                return;
            }

            if (!result.Success)
            {
                MessageBox.Show(this, "该项压缩失败，无法预览对比。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!File.Exists(result.SourcePath) || !File.Exists(result.TargetPath))
            {
                MessageBox.Show(this, "原图或压缩图不存在，无法预览。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ShowCompareDialog(result);
        }

        /// <summary>
        /// Opens a modal window comparing source and target, each with its file name, dimensions
        /// and size, in two equal columns.
        /// </summary>
        private void ShowCompareDialog(CompressionItemResult result)
        {
            using var previewForm = new Form
            {
                Text = "图片质量对比预览",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1200, 760),
                MinimizeBox = false,
                MaximizeBox = true
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(10)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var originalInfo = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Text = $"原图: {Path.GetFileName(result.SourcePath)}  |  {result.OriginalWidth}x{result.OriginalHeight}  |  {FormatSize(result.BytesBefore)}"
            };

            var compressedInfo = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Text = $"压缩图: {Path.GetFileName(result.TargetPath)}  |  {result.OutputWidth}x{result.OutputHeight}  |  {FormatSize(result.BytesAfter)}"
            };

            var originalScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var compressedScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            var originalPicture = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                BackColor = Color.Black
            };

            var compressedPicture = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                BackColor = Color.Black
            };

            originalScroll.Controls.Add(originalPicture);
            compressedScroll.Controls.Add(compressedPicture);

            panel.Controls.Add(originalInfo, 0, 0);
            panel.Controls.Add(compressedInfo, 1, 0);
            panel.Controls.Add(originalScroll, 0, 1);
            panel.Controls.Add(compressedScroll, 1, 1);
            previewForm.Controls.Add(panel);

            // PictureBox does not dispose an image assigned to it, so the bitmaps are freed here
            // once the modal dialog closes. If the second load throws, the first image is still
            // freed, and the exception goes on to the caller.
            try
            {
                originalPicture.Image = LoadPreviewImage(result.SourcePath);
                compressedPicture.Image = LoadPreviewImage(result.TargetPath);
                previewForm.ShowDialog(this);
            }
            finally
            {
                originalPicture.Image?.Dispose();
                compressedPicture.Image?.Dispose();
            }
        }

        /// <summary>
        /// Decodes with Magick.NET so any format it reads, including WebP output, can be previewed.
        /// AutoOrient applies EXIF rotation first. The image is re-encoded as PNG in memory for
        /// GDI+ to decode.
        /// </summary>
        private static Image LoadPreviewImage(string path)
        {
            using var magickImage = new ImageMagick.MagickImage(path);
            magickImage.AutoOrient();

            using var stream = new MemoryStream(magickImage.ToByteArray(ImageMagick.MagickFormat.Png));
            using var sourceImage = Image.FromStream(stream);
            // Image.FromStream needs its stream kept open for the image's lifetime. Copying into a
            // new Bitmap separates the result from the stream, so both using blocks can dispose
            // safely.
            return new Bitmap(sourceImage);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB, then prints two
        /// decimals with the sign added back. Example: 1,572,864 becomes 1536 KB, then 1.50 MB. A
        /// value of -200 gives -200.00 B, and 5 TB stays as 5120.00 GB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double length = Math.Abs(bytes);
            int order = 0;
            while (length >= 1024 && order < sizes.Length - 1)
            {
                order++;
                length /= 1024;
            }
            string sign = bytes < 0 ? "-" : string.Empty;
            return $"{sign}{length:F2} {sizes[order]}";
        }

        /// <summary>
        /// Custom mode is detected from the text prefix of the selected item, not from its index.
        /// It returns false when nothing is selected or the combo box does not exist.
        /// </summary>
        private bool IsCustomResizeMode()
        {
            if (_cmbResizeWidth == null || _cmbResizeWidth.SelectedItem == null)
            {
                return false;
            }

            return (_cmbResizeWidth.SelectedItem.ToString() ?? string.Empty).StartsWith("自定义", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns 0 for "keep size" and for anything it cannot parse. A preset such as the 1440
        /// item is split on spaces and its first token parsed. Custom mode returns the width box's
        /// value, where 0 means unlimited.
        /// </summary>
        private int ParseResizeWidth()
        {
            if (_cmbResizeWidth == null || _cmbResizeWidth.SelectedItem == null)
            {
                return 0;
            }

            var itemText = _cmbResizeWidth.SelectedItem.ToString() ?? string.Empty;
            if (itemText.StartsWith("保留原尺寸", StringComparison.Ordinal))
            {
                return 0;
            }

            if (itemText.StartsWith("自定义", StringComparison.Ordinal))
            {
                if (_numCustomWidth == null)
                {
                    return 0;
                }

                return (int)_numCustomWidth.Value;
            }

            // Splits on a plain space, so the preset number must be followed by a space and not
            // some other separator.
            var firstToken = itemText.Split(' ')[0];
            if (!int.TryParse(firstToken, out int parsed) || parsed <= 0)
            {
                return 0;
            }

            return parsed;
        }

        /// <summary>
        /// Height comes only from the custom box, because every preset limits width alone.
        /// </summary>
        private int ParseResizeHeight()
        {
            if (!IsCustomResizeMode())
            {
                return 0;
            }

            if (_numCustomHeight == null)
            {
                return 0;
            }

            return (int)_numCustomHeight.Value;
        }

        /// <summary>
        /// Either side may be null, in which case it shows "--". For example, the before-only call
        /// made on selection leaves the after value as "--".
        /// </summary>
        private void UpdateSizeSummary(long? beforeBytes, long? afterBytes)
        {
            if (_lblSizeSummary == null)
            {
                return;
            }

            var beforeText = beforeBytes.HasValue ? FormatSize(beforeBytes.Value) : "--";
            var afterText = afterBytes.HasValue ? FormatSize(afterBytes.Value) : "--";
            _lblSizeSummary.Text = $"原总大小：{beforeText}    压缩后总大小：{afterText}";
        }

        /// <summary>
        /// Tied to _isRunning: during a run every input control is disabled. The output browse
        /// button is enabled only in new-folder mode. The custom-size inputs are enabled only while
        /// custom mode is selected.
        /// </summary>
        private void UpdateControlStates()
        {
            // Treats the mode as new-folder when the radio button is missing, matching that
            // button's checked starting state.
            var isOutputToNew = _rbOutputToNew == null || _rbOutputToNew.Checked;
            var canEdit = !_isRunning;

            if (_txtInputPath != null)
            {
                _txtInputPath.Enabled = canEdit;
            }

            if (_btnSelectFile != null)
            {
                _btnSelectFile.Enabled = canEdit;
            }

            if (_btnSelectFolder != null)
            {
                _btnSelectFolder.Enabled = canEdit;
            }

            if (_rbOverwrite != null)
            {
                _rbOverwrite.Enabled = canEdit;
            }

            if (_rbOutputToNew != null)
            {
                _rbOutputToNew.Enabled = canEdit;
            }

            if (_cmbOutputFormat != null)
            {
                _cmbOutputFormat.Enabled = canEdit;
            }

            if (_cmbResizeWidth != null)
            {
                _cmbResizeWidth.Enabled = canEdit;
            }

            if (_pnlCustomResize != null)
            {
                _pnlCustomResize.Visible = IsCustomResizeMode();
            }

            if (_numCustomWidth != null)
            {
                _numCustomWidth.Enabled = canEdit && IsCustomResizeMode();
            }

            if (_numCustomHeight != null)
            {
                _numCustomHeight.Enabled = canEdit && IsCustomResizeMode();
            }

            if (_btnSelectOutputFolder != null)
            {
                _btnSelectOutputFolder.Enabled = canEdit && isOutputToNew;
            }

            if (_btnOpenOutputFolder != null)
            {
                _btnOpenOutputFolder.Enabled = canEdit;
            }

            if (_trkCompressionRate != null)
            {
                _trkCompressionRate.Enabled = canEdit;
            }

            if (_chkKeepSmallerOnly != null)
            {
                _chkKeepSmallerOnly.Enabled = canEdit;
            }

            if (_btnStart != null)
            {
                _btnStart.Enabled = canEdit;
            }
        }

        /// <summary>
        /// Frees the components container. Child controls are disposed by the base Form, while the
        /// cancellation source is disposed in OnFormClosing instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets only the base form properties. BuildUi later replaces Text, and its larger
        /// MinimumSize enlarges this starting client size.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.components = new System.ComponentModel.Container();
            // Form1
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Compares log rows for ListView sorting. The numeric columns use the
        /// CompressionItemResult in each row's Tag, a missing Tag counts as 0, and the text columns
        /// compare ordinally, ignoring case.
        /// </summary>
        private sealed class LogListViewComparer : System.Collections.IComparer
        {
            private readonly int _column;
            private readonly SortOrder _order;

            public LogListViewComparer(int column, SortOrder order)
            {
                _column = column;
                _order = order;
            }

            public int Compare(object? x, object? y)
            {
                // Anything other than two ListViewItems compares as equal, so the order among such
                // entries is left unchanged.
                if (x is not ListViewItem itemX || y is not ListViewItem itemY)
                {
                    return 0;
                }

                var resultX = itemX.Tag as CompressionItemResult;
                var resultY = itemY.Tag as CompressionItemResult;

                int result;
                if (_column == 0) // File name
                {
                    result = string.Compare(itemX.SubItems[0].Text, itemY.SubItems[0].Text, StringComparison.OrdinalIgnoreCase);
                }
                else if (_column == 1) // Size - compare by output pixel area
                {
                    // Compares by output pixel area, so 800x600 (480,000) sorts below 1000x500
                    // (500,000) even though it is taller.
                    int areaX = (resultX?.OutputWidth ?? 0) * (resultX?.OutputHeight ?? 0);
                    int areaY = (resultY?.OutputWidth ?? 0) * (resultY?.OutputHeight ?? 0);
                    result = areaX.CompareTo(areaY);
                }
                else if (_column == 2) // Original size
                {
                    long sizeX = resultX?.BytesBefore ?? 0;
                    long sizeY = resultY?.BytesBefore ?? 0;
                    result = sizeX.CompareTo(sizeY);
                }
                else if (_column == 3) // New size
                {
                    long sizeX = resultX?.BytesAfter ?? 0;
                    long sizeY = resultY?.BytesAfter ?? 0;
                    result = sizeX.CompareTo(sizeY);
                }
                else if (_column == 4) // Compression amount
                {
                    long savedX = (resultX?.BytesBefore ?? 0) - (resultX?.BytesAfter ?? 0);
                    long savedY = (resultY?.BytesBefore ?? 0) - (resultY?.BytesAfter ?? 0);
                    result = savedX.CompareTo(savedY);
                }
                else if (_column == 5) // Compression ratio
                {
                    long beforeX = resultX?.BytesBefore ?? 0;
                    long beforeY = resultY?.BytesBefore ?? 0;
                    // Uses the same saved-over-before fraction as the displayed percentage,
                    // without the ×100. Example: 1,000 before and 750 after gives 0.25. A zero
                    // original size counts as 0.
                    double ratioX = beforeX > 0 ? (double)((resultX?.BytesBefore ?? 0) - (resultX?.BytesAfter ?? 0)) / beforeX : 0;
                    double ratioY = beforeY > 0 ? (double)((resultY?.BytesBefore ?? 0) - (resultY?.BytesAfter ?? 0)) / beforeY : 0;
                    result = ratioX.CompareTo(ratioY);
                }
                else if (_column == 6) // Status
                {
                    result = string.Compare(itemX.SubItems[6].Text, itemY.SubItems[6].Text, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Handles column 7, the preview column. Its text is the same in every row, so
                    // it always returns 0.
                    result = string.Compare(itemX.SubItems[_column].Text, itemY.SubItems[_column].Text, StringComparison.OrdinalIgnoreCase);
                }

                // Descending order is produced by negating the ascending result, so each branch
                // above only defines ascending order.
                return _order == SortOrder.Descending ? -result : result;
            }
        }
    }
}
