using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Utils;

namespace TelemedicineDicomListener.Forms
{
    partial class MainForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }



        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            System.Windows.Forms.ListViewGroup listViewGroup1 = new System.Windows.Forms.ListViewGroup("ListViewGroup", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] { "", "1", "2" }, -1);
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] { "", "2" }, -1);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.iconTray = new System.Windows.Forms.NotifyIcon(this.components);
            this.cmnuTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cmnuTrayItem_Open = new System.Windows.Forms.ToolStripMenuItem();
            this.cmnuTrayItem_Separator1 = new System.Windows.Forms.ToolStripSeparator();
            this.cmnuTrayItem_Exit = new System.Windows.Forms.ToolStripMenuItem();
            this.stripStatusIcon = new System.Windows.Forms.ToolStripStatusLabel();
            this.stripStatusText = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.tsmiAppUpdate = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiAppUpdateStart = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiAppUpdateDownloadInstaller = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuLogin = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuDLSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiPdfReportsSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiPACSSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.webSCPSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuManualUpload = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSelectFile = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSelectFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiManualUploadingSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiLogs = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiClearLog = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiOpenLogFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiChangeDestination = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiRefresh = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiFailedUploadings = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiRetryFailedUploadings = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiClearFailedUploadings = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiDMWL = new System.Windows.Forms.ToolStripMenuItem();
            this.downloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.downloadStorageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.listView1 = new System.Windows.Forms.ListView();
            this.clmnFileName = new System.Windows.Forms.ColumnHeader();
            this.clmnReceivedAt = new System.Windows.Forms.ColumnHeader();
            this.clmnStatus = new System.Windows.Forms.ColumnHeader();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.prbarUploading = new System.Windows.Forms.ToolStripProgressBar();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.stripSignalrPacsClientStatus = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsmiSignalrConnect = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1.SuspendLayout();
            this.cmnuTray.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.stripStatusIcon,
            this.stripStatusText,
            this.stripSignalrPacsClientStatus,
            this.prbarUploading});
            this.statusStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.statusStrip1.Location = new System.Drawing.Point(0, 493);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.statusStrip1.Size = new System.Drawing.Size(1034, 25);
            this.statusStrip1.TabIndex = 0;
            // 
            // iconTray
            // 
            this.iconTray.ContextMenuStrip = this.cmnuTray;
            this.iconTray.Icon = ((System.Drawing.Icon)(resources.GetObject("iconTray.Icon")));
            this.iconTray.Text = "Bridalio DICOM Sync Tool";
            this.iconTray.Visible = true;
            this.iconTray.DoubleClick += new System.EventHandler(this.TrayOpen_Click);
            // 
            // cmnuTray
            // 
            this.cmnuTray.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.cmnuTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmnuTrayItem_Open,
            this.cmnuTrayItem_Separator1,
            this.cmnuTrayItem_Exit});
            this.cmnuTray.Name = "cmnuTray";
            this.cmnuTray.Size = new System.Drawing.Size(104, 54);
            // 
            // cmnuTrayItem_Open
            // 
            this.cmnuTrayItem_Open.Name = "cmnuTrayItem_Open";
            this.cmnuTrayItem_Open.Size = new System.Drawing.Size(103, 22);
            this.cmnuTrayItem_Open.Text = "Open";
            this.cmnuTrayItem_Open.Click += new System.EventHandler(this.TrayOpen_Click);
            // 
            // cmnuTrayItem_Separator1
            // 
            this.cmnuTrayItem_Separator1.Name = "cmnuTrayItem_Separator1";
            this.cmnuTrayItem_Separator1.Size = new System.Drawing.Size(100, 6);
            // 
            // cmnuTrayItem_Exit
            // 
            this.cmnuTrayItem_Exit.Name = "cmnuTrayItem_Exit";
            this.cmnuTrayItem_Exit.Size = new System.Drawing.Size(103, 22);
            this.cmnuTrayItem_Exit.Text = "Exit";
            this.cmnuTrayItem_Exit.Click += new System.EventHandler(this.TrayExit_Click);
            // 
            // stripStatusIcon
            // 
            this.stripStatusIcon.Image = global::TelemedicineDicomListener.Properties.Resources.ok;
            this.stripStatusIcon.Name = "stripStatusIcon";
            this.stripStatusIcon.Size = new System.Drawing.Size(20, 20);
            // 
            // stripStatusText
            // 
            this.stripStatusText.Name = "stripStatusText";
            this.stripStatusText.Size = new System.Drawing.Size(59, 20);
            this.stripStatusText.Text = "TEST TEXT";
            // 
            // menuStrip1
            // 
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiAppUpdate,
            this.tsmiSettings,
            this.mnuManualUpload,
            this.tsmiLogs,
            this.tsmiChangeDestination,
            this.tsmiFailedUploadings,
            this.tsmiDMWL,
            this.downloadMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.menuStrip1.Size = new System.Drawing.Size(1034, 28);
            this.menuStrip1.TabIndex = 2;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // tsmiAppUpdate
            // 
            this.tsmiAppUpdate.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsmiAppUpdate.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiAppUpdateStart,
            this.tsmiAppUpdateDownloadInstaller});
            this.tsmiAppUpdate.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.tsmiAppUpdate.ForeColor = System.Drawing.Color.Green;
            this.tsmiAppUpdate.Image = ((System.Drawing.Image)(resources.GetObject("tsmiAppUpdate.Image")));
            this.tsmiAppUpdate.Name = "tsmiAppUpdate";
            this.tsmiAppUpdate.Size = new System.Drawing.Size(128, 24);
            this.tsmiAppUpdate.Text = "Update Available";
            // 
            // tsmiAppUpdateStart
            // 
            this.tsmiAppUpdateStart.Name = "tsmiAppUpdateStart";
            this.tsmiAppUpdateStart.Size = new System.Drawing.Size(201, 22);
            this.tsmiAppUpdateStart.Text = "Download and Update...";
            this.tsmiAppUpdateStart.Click += new System.EventHandler(this.tsmiAppUpdateStart_Click);
            // 
            // tsmiAppUpdateDownloadInstaller
            // 
            this.tsmiAppUpdateDownloadInstaller.Name = "tsmiAppUpdateDownloadInstaller";
            this.tsmiAppUpdateDownloadInstaller.Size = new System.Drawing.Size(201, 22);
            this.tsmiAppUpdateDownloadInstaller.Text = "Download Installer Manually...";
            this.tsmiAppUpdateDownloadInstaller.Click += new System.EventHandler(this.tsmiAppUpdateDownloadInstaller_Click);
            // 
            // tsmiSettings
            // 
            this.tsmiSettings.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsmiSettings.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem4,
            this.mnuLogin,
            this.toolStripSeparator1,
            this.toolStripMenuItem2,
            this.mnuDLSettings,
            this.tsmiPdfReportsSettings,
            this.toolStripSeparator4,
            this.tsmiPACSSettings,
            this.webSCPSettingsToolStripMenuItem});
            this.tsmiSettings.Name = "tsmiSettings";
            this.tsmiSettings.Size = new System.Drawing.Size(61, 24);
            this.tsmiSettings.Text = "Settings";
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Enabled = false;
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(237, 26);
            this.toolStripMenuItem4.Text = "Account:";
            // 
            // mnuLogin
            // 
            this.mnuLogin.Image = global::TelemedicineDicomListener.Properties.Resources.user;
            this.mnuLogin.Name = "mnuLogin";
            this.mnuLogin.Size = new System.Drawing.Size(237, 26);
            this.mnuLogin.Text = "Sign In";
            this.mnuLogin.Click += new System.EventHandler(this.MenuLogin_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(234, 6);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Enabled = false;
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(237, 26);
            this.toolStripMenuItem2.Text = "Dicom Listener:";
            // 
            // mnuDLSettings
            // 
            this.mnuDLSettings.Image = global::TelemedicineDicomListener.Properties.Resources.cloud0;
            this.mnuDLSettings.Name = "mnuDLSettings";
            this.mnuDLSettings.Size = new System.Drawing.Size(237, 26);
            this.mnuDLSettings.Text = "Dicom Listener Settings";
            this.mnuDLSettings.Click += new System.EventHandler(this.MenuDicomListenerSettings_Click);
            // 
            // tsmiPdfReportsSettings
            // 
            this.tsmiPdfReportsSettings.Name = "tsmiPdfReportsSettings";
            this.tsmiPdfReportsSettings.Size = new System.Drawing.Size(237, 26);
            this.tsmiPdfReportsSettings.Text = "PDF Reports Settings";
            this.tsmiPdfReportsSettings.Click += new System.EventHandler(this.tsmiPdfReportsSettings_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(234, 6);
            // 
            // tsmiPACSSettings
            // 
            this.tsmiPACSSettings.Name = "tsmiPACSSettings";
            this.tsmiPACSSettings.Size = new System.Drawing.Size(237, 26);
            this.tsmiPACSSettings.Text = "PACS Settings";
            this.tsmiPACSSettings.Click += new System.EventHandler(this.tsmiPACSSettings_Click);
            // 
            // webSCPSettingsToolStripMenuItem
            // 
            this.webSCPSettingsToolStripMenuItem.Name = "webSCPSettingsToolStripMenuItem";
            this.webSCPSettingsToolStripMenuItem.Size = new System.Drawing.Size(237, 26);
            this.webSCPSettingsToolStripMenuItem.Text = "Query/Retrieve Server Settings";
            this.webSCPSettingsToolStripMenuItem.Click += new System.EventHandler(this.webSCPSettingsToolStripMenuItem_Click);
            // 
            // mnuManualUpload
            // 
            this.mnuManualUpload.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiSelectFile,
            this.tsmiSelectFolder,
            this.toolStripSeparator3,
            this.tsmiManualUploadingSettings});
            this.mnuManualUpload.Name = "mnuManualUpload";
            this.mnuManualUpload.Size = new System.Drawing.Size(100, 24);
            this.mnuManualUpload.Text = "Manual Upload";
            // 
            // tsmiSelectFile
            // 
            this.tsmiSelectFile.Image = global::TelemedicineDicomListener.Properties.Resources.file;
            this.tsmiSelectFile.Name = "tsmiSelectFile";
            this.tsmiSelectFile.Size = new System.Drawing.Size(148, 22);
            this.tsmiSelectFile.Text = "Upload File";
            this.tsmiSelectFile.Click += new System.EventHandler(this.SelectFileForManualUploading);
            // 
            // tsmiSelectFolder
            // 
            this.tsmiSelectFolder.Image = global::TelemedicineDicomListener.Properties.Resources.folder;
            this.tsmiSelectFolder.Name = "tsmiSelectFolder";
            this.tsmiSelectFolder.Size = new System.Drawing.Size(148, 22);
            this.tsmiSelectFolder.Text = "Upload Folder";
            this.tsmiSelectFolder.Click += new System.EventHandler(this.SelectFolderForManualUploading);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(145, 6);
            // 
            // tsmiManualUploadingSettings
            // 
            this.tsmiManualUploadingSettings.Name = "tsmiManualUploadingSettings";
            this.tsmiManualUploadingSettings.Size = new System.Drawing.Size(148, 22);
            this.tsmiManualUploadingSettings.Text = "Settings";
            this.tsmiManualUploadingSettings.Click += new System.EventHandler(this.ManualUploadingSettings_Click);
            // 
            // tsmiLogs
            // 
            this.tsmiLogs.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsmiLogs.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiClearLog,
            this.tsmiOpenLogFolder});
            this.tsmiLogs.Name = "tsmiLogs";
            this.tsmiLogs.Size = new System.Drawing.Size(57, 24);
            this.tsmiLogs.Text = "History";
            // 
            // tsmiClearLog
            // 
            this.tsmiClearLog.Name = "tsmiClearLog";
            this.tsmiClearLog.Size = new System.Drawing.Size(171, 22);
            this.tsmiClearLog.Text = "Clear Log Window";
            this.tsmiClearLog.Click += new System.EventHandler(this.OnClearLog_Click);
            // 
            // tsmiOpenLogFolder
            // 
            this.tsmiOpenLogFolder.Name = "tsmiOpenLogFolder";
            this.tsmiOpenLogFolder.Size = new System.Drawing.Size(171, 22);
            this.tsmiOpenLogFolder.Text = "Open Logs Folder";
            this.tsmiOpenLogFolder.Click += new System.EventHandler(this.OpenLogFolder_Click);
            // 
            // tsmiChangeDestination
            // 
            this.tsmiChangeDestination.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsmiChangeDestination.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator2,
            this.tsmiRefresh});
            this.tsmiChangeDestination.Name = "tsmiChangeDestination";
            this.tsmiChangeDestination.Size = new System.Drawing.Size(99, 24);
            this.tsmiChangeDestination.Text = "Destination: {0}";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(119, 6);
            // 
            // tsmiRefresh
            // 
            this.tsmiRefresh.Name = "tsmiRefresh";
            this.tsmiRefresh.Size = new System.Drawing.Size(122, 22);
            this.tsmiRefresh.Text = "Refresh...";
            // 
            // tsmiFailedUploadings
            // 
            this.tsmiFailedUploadings.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiRetryFailedUploadings,
            this.tsmiClearFailedUploadings});
            this.tsmiFailedUploadings.Image = global::TelemedicineDicomListener.Properties.Resources.error;
            this.tsmiFailedUploadings.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.tsmiFailedUploadings.Name = "tsmiFailedUploadings";
            this.tsmiFailedUploadings.Size = new System.Drawing.Size(133, 24);
            this.tsmiFailedUploadings.Text = "Failed Uploadings";
            // 
            // tsmiRetryFailedUploadings
            // 
            this.tsmiRetryFailedUploadings.Name = "tsmiRetryFailedUploadings";
            this.tsmiRetryFailedUploadings.Size = new System.Drawing.Size(135, 22);
            this.tsmiRetryFailedUploadings.Text = "Retry...";
            this.tsmiRetryFailedUploadings.Click += new System.EventHandler(this.OnRetryFailedUploadings_Click);
            // 
            // tsmiClearFailedUploadings
            // 
            this.tsmiClearFailedUploadings.Name = "tsmiClearFailedUploadings";
            this.tsmiClearFailedUploadings.Size = new System.Drawing.Size(135, 22);
            this.tsmiClearFailedUploadings.Text = "Clear Failed";
            this.tsmiClearFailedUploadings.Click += new System.EventHandler(this.OnClearFailedUploadings_Click);
            // 
            // tsmiDMWL
            // 
            this.tsmiDMWL.Name = "tsmiDMWL";
            this.tsmiDMWL.Size = new System.Drawing.Size(154, 24);
            this.tsmiDMWL.Text = "DICOM Modality Worklist";
            this.tsmiDMWL.Click += new System.EventHandler(this.tsmiDMWL_Click);
            // 
            // downloadMenuItem
            // 
            this.downloadMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.downloadStorageToolStripMenuItem});
            this.downloadMenuItem.Name = "downloadMenuItem";
            this.downloadMenuItem.Size = new System.Drawing.Size(78, 24);
            this.downloadMenuItem.Text = "Downloads";
            // 
            // downloadStorageToolStripMenuItem
            // 
            this.downloadStorageToolStripMenuItem.Name = "downloadStorageToolStripMenuItem";
            this.downloadStorageToolStripMenuItem.Size = new System.Drawing.Size(247, 22);
            this.downloadStorageToolStripMenuItem.Text = "Download DICOMs from Storage";
            this.downloadStorageToolStripMenuItem.Click += new System.EventHandler(this.downloadStorageToolStripMenuItem_Click);
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.clmnFileName,
            this.clmnReceivedAt,
            this.clmnStatus});
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.GroupImageList = this.imageList1;
            listViewGroup1.Header = "ListViewGroup";
            listViewGroup1.Name = "listViewGroup1";
            this.listView1.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup1});
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView1.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2});
            this.listView1.LabelWrap = false;
            this.listView1.Location = new System.Drawing.Point(0, 28);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(1034, 465);
            this.listView1.TabIndex = 3;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // clmnFileName
            // 
            this.clmnFileName.Text = "Image File Name";
            this.clmnFileName.Width = 400;
            // 
            // clmnReceivedAt
            // 
            this.clmnReceivedAt.Text = "Received At";
            this.clmnReceivedAt.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.clmnReceivedAt.Width = 200;
            // 
            // clmnStatus
            // 
            this.clmnStatus.Text = "Status";
            this.clmnStatus.Width = 200;
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "cloud.png");
            this.imageList1.Images.SetKeyName(1, "clock.png");
            this.imageList1.Images.SetKeyName(2, "success.png");
            this.imageList1.Images.SetKeyName(3, "error.png");
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "dcm";
            this.openFileDialog1.Filter = "DICOM files|*.dcm|All files|*.*";
            this.openFileDialog1.Multiselect = true;
            this.openFileDialog1.Title = "Select DICOM files to upload";
            // 
            // prbarUploading
            // 
            this.prbarUploading.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.prbarUploading.BackColor = System.Drawing.SystemColors.Control;
            this.prbarUploading.Name = "prbarUploading";
            this.prbarUploading.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.prbarUploading.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            this.prbarUploading.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.prbarUploading.Size = new System.Drawing.Size(87, 19);
            this.prbarUploading.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.prbarUploading.Value = 33;
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.Description = "Select Folder with DICOM files";
            // 
            // stripSignalrPacsClientStatus
            // 
            this.stripSignalrPacsClientStatus.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.stripSignalrPacsClientStatus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.stripSignalrPacsClientStatus.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiSignalrConnect});
            this.stripSignalrPacsClientStatus.Image = global::TelemedicineDicomListener.Properties.Resources.server;
            this.stripSignalrPacsClientStatus.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.stripSignalrPacsClientStatus.Margin = new System.Windows.Forms.Padding(0);
            this.stripSignalrPacsClientStatus.Name = "stripSignalrPacsClientStatus";
            this.stripSignalrPacsClientStatus.ShowDropDownArrow = false;
            this.stripSignalrPacsClientStatus.Size = new System.Drawing.Size(24, 25);
            this.stripSignalrPacsClientStatus.Text = "toolStripDropDownButton1";
            this.stripSignalrPacsClientStatus.ToolTipText = "Ready to receive queries from Web UI";
            // 
            // tsmiSignalrConnect
            // 
            this.tsmiSignalrConnect.Name = "tsmiSignalrConnect";
            this.tsmiSignalrConnect.Size = new System.Drawing.Size(128, 22);
            this.tsmiSignalrConnect.Text = "Connect...";
            this.tsmiSignalrConnect.Click += new System.EventHandler(this.tsmiSignalrConnect_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1034, 518);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Bridalio DICOM Listener";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.cmnuTray.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.NotifyIcon iconTray;
        private System.Windows.Forms.ContextMenuStrip cmnuTray;
        private System.Windows.Forms.ToolStripStatusLabel stripStatusIcon;
        private System.Windows.Forms.ToolStripStatusLabel stripStatusText;
        private System.Windows.Forms.ToolStripMenuItem cmnuTrayItem_Open;
        private System.Windows.Forms.ToolStripSeparator cmnuTrayItem_Separator1;
        private System.Windows.Forms.ToolStripMenuItem cmnuTrayItem_Exit;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem tsmiSettings;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem mnuLogin;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem mnuDLSettings;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader clmnFileName;
        private System.Windows.Forms.ToolStripMenuItem mnuManualUpload;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ToolStripMenuItem tsmiLogs;
        private System.Windows.Forms.ToolStripMenuItem tsmiSelectFile;
        private System.Windows.Forms.ToolStripMenuItem tsmiSelectFolder;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.ToolStripProgressBar prbarUploading;
        private System.Windows.Forms.ColumnHeader clmnReceivedAt;
        private System.Windows.Forms.ColumnHeader clmnStatus;
        private System.Windows.Forms.ToolStripMenuItem tsmiClearLog;
        private System.Windows.Forms.ToolStripMenuItem tsmiOpenLogFolder;
        private System.Windows.Forms.ToolStripMenuItem tsmiChangeDestination;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem tsmiRefresh;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem tsmiManualUploadingSettings;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ToolStripMenuItem tsmiPdfReportsSettings;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem tsmiPACSSettings;
        private System.Windows.Forms.ToolStripMenuItem tsmiFailedUploadings;
        private System.Windows.Forms.ToolStripMenuItem tsmiRetryFailedUploadings;
        private System.Windows.Forms.ToolStripMenuItem tsmiClearFailedUploadings;
        private System.Windows.Forms.ToolStripDropDownButton stripSignalrPacsClientStatus;
        private System.Windows.Forms.ToolStripMenuItem tsmiSignalrConnect;
        private System.Windows.Forms.ToolStripMenuItem tsmiAppUpdate;
        private System.Windows.Forms.ToolStripMenuItem tsmiAppUpdateStart;
        private System.Windows.Forms.ToolStripMenuItem tsmiAppUpdateDownloadInstaller;
        private System.Windows.Forms.ToolStripMenuItem tsmiDMWL;
        private System.Windows.Forms.ToolStripMenuItem downloadMenuItem;
        private System.Windows.Forms.ToolStripMenuItem downloadStorageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem webSCPSettingsToolStripMenuItem;
    }
}
