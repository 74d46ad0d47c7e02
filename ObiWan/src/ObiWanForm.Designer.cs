namespace ObiWan
{
    partial class ObiWanForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label connectedLabel;
        private System.Windows.Forms.Label connectedValueLabel;
        private System.Windows.Forms.Label firmwareLabel;
        private System.Windows.Forms.Label firmwareValueLabel;
        private System.Windows.Forms.Label boardTypeLabel;
        private System.Windows.Forms.Label boardTypeValueLabel;
        private System.Windows.Forms.Label processTimeLabel;
        private System.Windows.Forms.Label processTimeValueLabel;
        private System.Windows.Forms.Label temperatureLabel;
        private System.Windows.Forms.Label temperatureValueLabel;
        private System.Windows.Forms.Label vccintLabel;
        private System.Windows.Forms.Label vccintValueLabel;
        private System.Windows.Forms.Label vccauxLabel;
        private System.Windows.Forms.Label vccauxValueLabel;
        private System.Windows.Forms.Label buttonPushedLabel;
        private System.Windows.Forms.Label buttonPushedValueLabel;
        private System.Windows.Forms.CheckBox chainCheckBox;
        private System.Windows.Forms.CheckBox inputGammaCheckBox;
        private System.Windows.Forms.CheckBox outputGammaCheckBox;
        private System.Windows.Forms.CheckBox boundingCheckBox;
        private System.Windows.Forms.CheckBox dspCheckBox;
        private System.Windows.Forms.Label ackButtonLabel;
        private System.Windows.Forms.ComboBox ackButtonComboBox;
        private System.Windows.Forms.Label lightButtonLabel;
        private System.Windows.Forms.ComboBox lightButtonComboBox;
        private System.Windows.Forms.Label effect1Label;
        private System.Windows.Forms.NumericUpDown effect1NumericUpDown;
        private System.Windows.Forms.Label effect2Label;
        private System.Windows.Forms.NumericUpDown effect2NumericUpDown;
        private System.Windows.Forms.Label effect3Label;
        private System.Windows.Forms.NumericUpDown effect3NumericUpDown;
        private System.Windows.Forms.Label effect4Label;
        private System.Windows.Forms.NumericUpDown effect4NumericUpDown;
        private System.Windows.Forms.Label userControlLabel;
        private System.Windows.Forms.NumericUpDown userControlNumericUpDown;
        private System.Windows.Forms.Label userWordLabel;
        private System.Windows.Forms.NumericUpDown userWordNumericUpDown;
        private System.Windows.Forms.Button sendUserPacketButton;
        private System.Windows.Forms.Label userStatusLabel;
        private System.Windows.Forms.TextBox userStatusTextBox;
        private System.Windows.Forms.GroupBox statusGroupBox;
        private System.Windows.Forms.GroupBox controlGroupBox;
        private System.Windows.Forms.Button openPictureButton;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.PictureBox sourcePictureBox;
        private System.Windows.Forms.Label processedLabel;
        private System.Windows.Forms.PictureBox processedPictureBox;
        private System.Windows.Forms.GroupBox effectGroupBox;
        private System.Windows.Forms.GroupBox userGroupBox;
        private System.Windows.Forms.OpenFileDialog openPictureDialog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.connectedLabel = new System.Windows.Forms.Label();
            this.connectedValueLabel = new System.Windows.Forms.Label();
            this.firmwareLabel = new System.Windows.Forms.Label();
            this.firmwareValueLabel = new System.Windows.Forms.Label();
            this.boardTypeLabel = new System.Windows.Forms.Label();
            this.boardTypeValueLabel = new System.Windows.Forms.Label();
            this.processTimeLabel = new System.Windows.Forms.Label();
            this.processTimeValueLabel = new System.Windows.Forms.Label();
            this.temperatureLabel = new System.Windows.Forms.Label();
            this.temperatureValueLabel = new System.Windows.Forms.Label();
            this.vccintLabel = new System.Windows.Forms.Label();
            this.vccintValueLabel = new System.Windows.Forms.Label();
            this.vccauxLabel = new System.Windows.Forms.Label();
            this.vccauxValueLabel = new System.Windows.Forms.Label();
            this.buttonPushedLabel = new System.Windows.Forms.Label();
            this.buttonPushedValueLabel = new System.Windows.Forms.Label();
            this.chainCheckBox = new System.Windows.Forms.CheckBox();
            this.inputGammaCheckBox = new System.Windows.Forms.CheckBox();
            this.outputGammaCheckBox = new System.Windows.Forms.CheckBox();
            this.boundingCheckBox = new System.Windows.Forms.CheckBox();
            this.dspCheckBox = new System.Windows.Forms.CheckBox();
            this.ackButtonLabel = new System.Windows.Forms.Label();
            this.ackButtonComboBox = new System.Windows.Forms.ComboBox();
            this.lightButtonLabel = new System.Windows.Forms.Label();
            this.lightButtonComboBox = new System.Windows.Forms.ComboBox();
            this.effect1Label = new System.Windows.Forms.Label();
            this.effect1NumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.effect2Label = new System.Windows.Forms.Label();
            this.effect2NumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.effect3Label = new System.Windows.Forms.Label();
            this.effect3NumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.effect4Label = new System.Windows.Forms.Label();
            this.effect4NumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.userControlLabel = new System.Windows.Forms.Label();
            this.userControlNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.userWordLabel = new System.Windows.Forms.Label();
            this.userWordNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.sendUserPacketButton = new System.Windows.Forms.Button();
            this.userStatusLabel = new System.Windows.Forms.Label();
            this.userStatusTextBox = new System.Windows.Forms.TextBox();
            this.statusGroupBox = new System.Windows.Forms.GroupBox();
            this.controlGroupBox = new System.Windows.Forms.GroupBox();
            this.openPictureButton = new System.Windows.Forms.Button();
            this.sourceLabel = new System.Windows.Forms.Label();
            this.sourcePictureBox = new System.Windows.Forms.PictureBox();
            this.processedLabel = new System.Windows.Forms.Label();
            this.processedPictureBox = new System.Windows.Forms.PictureBox();
            this.effectGroupBox = new System.Windows.Forms.GroupBox();
            this.userGroupBox = new System.Windows.Forms.GroupBox();
            this.openPictureDialog = new System.Windows.Forms.OpenFileDialog();
            this.statusGroupBox.SuspendLayout();
            this.controlGroupBox.SuspendLayout();
            this.effectGroupBox.SuspendLayout();
            this.userGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.effect1NumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.effect2NumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.effect3NumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.effect4NumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userControlNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userWordNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.sourcePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.processedPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // connectedLabel
            // 
            this.connectedLabel.AutoSize = true;
            this.connectedLabel.Location = new System.Drawing.Point(10, 22);
            this.connectedLabel.Text = "Connected:";
            this.connectedLabel.Name = "connectedLabel";
            // 
            // connectedValueLabel
            // 
            this.connectedValueLabel.Location = new System.Drawing.Point(110, 22);
            this.connectedValueLabel.Size = new System.Drawing.Size(120, 13);
            this.connectedValueLabel.Text = "Disconnected";
            this.connectedValueLabel.Name = "connectedValueLabel";
            // 
            // firmwareLabel
            // 
            this.firmwareLabel.AutoSize = true;
            this.firmwareLabel.Location = new System.Drawing.Point(10, 46);
            this.firmwareLabel.Text = "Firmware:";
            this.firmwareLabel.Name = "firmwareLabel";
            // 
            // firmwareValueLabel
            // 
            this.firmwareValueLabel.Location = new System.Drawing.Point(110, 46);
            this.firmwareValueLabel.Size = new System.Drawing.Size(120, 13);
            this.firmwareValueLabel.Text = "";
            this.firmwareValueLabel.Name = "firmwareValueLabel";
            // 
            // boardTypeLabel
            // 
            this.boardTypeLabel.AutoSize = true;
            this.boardTypeLabel.Location = new System.Drawing.Point(10, 70);
            this.boardTypeLabel.Text = "Board type:";
            this.boardTypeLabel.Name = "boardTypeLabel";
            // 
            // boardTypeValueLabel
            // 
            this.boardTypeValueLabel.Location = new System.Drawing.Point(110, 70);
            this.boardTypeValueLabel.Size = new System.Drawing.Size(120, 13);
            this.boardTypeValueLabel.Text = "";
            this.boardTypeValueLabel.Name = "boardTypeValueLabel";
            // 
            // processTimeLabel
            // 
            this.processTimeLabel.AutoSize = true;
            this.processTimeLabel.Location = new System.Drawing.Point(10, 94);
            this.processTimeLabel.Text = "Process time:";
            this.processTimeLabel.Name = "processTimeLabel";
            // 
            // processTimeValueLabel
            // 
            this.processTimeValueLabel.Location = new System.Drawing.Point(110, 94);
            this.processTimeValueLabel.Size = new System.Drawing.Size(120, 13);
            this.processTimeValueLabel.Text = "";
            this.processTimeValueLabel.Name = "processTimeValueLabel";
            // 
            // temperatureLabel
            // 
            this.temperatureLabel.AutoSize = true;
            this.temperatureLabel.Location = new System.Drawing.Point(10, 118);
            this.temperatureLabel.Text = "Temperature:";
            this.temperatureLabel.Name = "temperatureLabel";
            // 
            // temperatureValueLabel
            // 
            this.temperatureValueLabel.Location = new System.Drawing.Point(110, 118);
            this.temperatureValueLabel.Size = new System.Drawing.Size(120, 13);
            this.temperatureValueLabel.Text = "";
            this.temperatureValueLabel.Name = "temperatureValueLabel";
            // 
            // vccintLabel
            // 
            this.vccintLabel.AutoSize = true;
            this.vccintLabel.Location = new System.Drawing.Point(10, 142);
            this.vccintLabel.Text = "VCCINT:";
            this.vccintLabel.Name = "vccintLabel";
            // 
            // vccintValueLabel
            // 
            this.vccintValueLabel.Location = new System.Drawing.Point(110, 142);
            this.vccintValueLabel.Size = new System.Drawing.Size(120, 13);
            this.vccintValueLabel.Text = "";
            this.vccintValueLabel.Name = "vccintValueLabel";
            // 
            // vccauxLabel
            // 
            this.vccauxLabel.AutoSize = true;
            this.vccauxLabel.Location = new System.Drawing.Point(10, 166);
            this.vccauxLabel.Text = "VCCAUX:";
            this.vccauxLabel.Name = "vccauxLabel";
            // 
            // vccauxValueLabel
            // 
            this.vccauxValueLabel.Location = new System.Drawing.Point(110, 166);
            this.vccauxValueLabel.Size = new System.Drawing.Size(120, 13);
            this.vccauxValueLabel.Text = "";
            this.vccauxValueLabel.Name = "vccauxValueLabel";
            // 
            // buttonPushedLabel
            // 
            this.buttonPushedLabel.AutoSize = true;
            this.buttonPushedLabel.Location = new System.Drawing.Point(10, 190);
            this.buttonPushedLabel.Text = "Button pushed:";
            this.buttonPushedLabel.Name = "buttonPushedLabel";
            // 
            // buttonPushedValueLabel
            // 
            this.buttonPushedValueLabel.Location = new System.Drawing.Point(110, 190);
            this.buttonPushedValueLabel.Size = new System.Drawing.Size(120, 13);
            this.buttonPushedValueLabel.Text = "";
            this.buttonPushedValueLabel.Name = "buttonPushedValueLabel";
            // 
            // chainCheckBox
            // 
            this.chainCheckBox.AutoSize = true;
            this.chainCheckBox.Location = new System.Drawing.Point(10, 20);
            this.chainCheckBox.Text = "Processing chain";
            this.chainCheckBox.UseVisualStyleBackColor = true;
            this.chainCheckBox.Name = "chainCheckBox";
            this.chainCheckBox.CheckedChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // inputGammaCheckBox
            // 
            this.inputGammaCheckBox.AutoSize = true;
            this.inputGammaCheckBox.Location = new System.Drawing.Point(10, 43);
            this.inputGammaCheckBox.Text = "Input gamma";
            this.inputGammaCheckBox.UseVisualStyleBackColor = true;
            this.inputGammaCheckBox.Name = "inputGammaCheckBox";
            this.inputGammaCheckBox.CheckedChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // outputGammaCheckBox
            // 
            this.outputGammaCheckBox.AutoSize = true;
            this.outputGammaCheckBox.Location = new System.Drawing.Point(10, 66);
            this.outputGammaCheckBox.Text = "Output gamma";
            this.outputGammaCheckBox.UseVisualStyleBackColor = true;
            this.outputGammaCheckBox.Name = "outputGammaCheckBox";
            this.outputGammaCheckBox.CheckedChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // boundingCheckBox
            // 
            this.boundingCheckBox.AutoSize = true;
            this.boundingCheckBox.Location = new System.Drawing.Point(10, 89);
            this.boundingCheckBox.Text = "Bounding box absolute";
            this.boundingCheckBox.UseVisualStyleBackColor = true;
            this.boundingCheckBox.Name = "boundingCheckBox";
            this.boundingCheckBox.CheckedChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // dspCheckBox
            // 
            this.dspCheckBox.AutoSize = true;
            this.dspCheckBox.Location = new System.Drawing.Point(10, 112);
            this.dspCheckBox.Text = "Use DSP";
            this.dspCheckBox.UseVisualStyleBackColor = true;
            this.dspCheckBox.Name = "dspCheckBox";
            this.dspCheckBox.CheckedChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // ackButtonLabel
            // 
            this.ackButtonLabel.AutoSize = true;
            this.ackButtonLabel.Location = new System.Drawing.Point(10, 141);
            this.ackButtonLabel.Text = "Ack button:";
            this.ackButtonLabel.Name = "ackButtonLabel";
            // 
            // ackButtonComboBox
            // 
            this.ackButtonComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ackButtonComboBox.FormattingEnabled = true;
            this.ackButtonComboBox.Items.AddRange(new object[] {
            ObiWan.XilinxDevice.BUTTON.NO_BUTTON,
            ObiWan.XilinxDevice.BUTTON.BUTTON_1,
            ObiWan.XilinxDevice.BUTTON.BUTTON_2,
            ObiWan.XilinxDevice.BUTTON.BUTTON_3,
            ObiWan.XilinxDevice.BUTTON.BUTTON_4});
            this.ackButtonComboBox.Location = new System.Drawing.Point(110, 138);
            this.ackButtonComboBox.Size = new System.Drawing.Size(120, 21);
            this.ackButtonComboBox.SelectedIndex = 0;
            this.ackButtonComboBox.Name = "ackButtonComboBox";
            this.ackButtonComboBox.SelectedIndexChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // lightButtonLabel
            // 
            this.lightButtonLabel.AutoSize = true;
            this.lightButtonLabel.Location = new System.Drawing.Point(10, 169);
            this.lightButtonLabel.Text = "Light button:";
            this.lightButtonLabel.Name = "lightButtonLabel";
            // 
            // lightButtonComboBox
            // 
            this.lightButtonComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.lightButtonComboBox.FormattingEnabled = true;
            this.lightButtonComboBox.Items.AddRange(new object[] {
            ObiWan.XilinxDevice.BUTTON.NO_BUTTON,
            ObiWan.XilinxDevice.BUTTON.BUTTON_1,
            ObiWan.XilinxDevice.BUTTON.BUTTON_2,
            ObiWan.XilinxDevice.BUTTON.BUTTON_3,
            ObiWan.XilinxDevice.BUTTON.BUTTON_4});
            this.lightButtonComboBox.Location = new System.Drawing.Point(110, 166);
            this.lightButtonComboBox.Size = new System.Drawing.Size(120, 21);
            this.lightButtonComboBox.SelectedIndex = 0;
            this.lightButtonComboBox.Name = "lightButtonComboBox";
            this.lightButtonComboBox.SelectedIndexChanged += new System.EventHandler(this.OnControlChanged);
            // 
            // effect1Label
            // 
            this.effect1Label.AutoSize = true;
            this.effect1Label.Location = new System.Drawing.Point(10, 24);
            this.effect1Label.Text = "1:";
            this.effect1Label.Name = "effect1Label";
            // 
            // effect1NumericUpDown
            // 
            this.effect1NumericUpDown.Location = new System.Drawing.Point(30, 20);
            this.effect1NumericUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.effect1NumericUpDown.Size = new System.Drawing.Size(80, 20);
            this.effect1NumericUpDown.Name = "effect1NumericUpDown";
            this.effect1NumericUpDown.ValueChanged += new System.EventHandler(this.OnEffectChanged);
            // 
            // effect2Label
            // 
            this.effect2Label.AutoSize = true;
            this.effect2Label.Location = new System.Drawing.Point(138, 24);
            this.effect2Label.Text = "2:";
            this.effect2Label.Name = "effect2Label";
            // 
            // effect2NumericUpDown
            // 
            this.effect2NumericUpDown.Location = new System.Drawing.Point(158, 20);
            this.effect2NumericUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.effect2NumericUpDown.Size = new System.Drawing.Size(80, 20);
            this.effect2NumericUpDown.Name = "effect2NumericUpDown";
            this.effect2NumericUpDown.ValueChanged += new System.EventHandler(this.OnEffectChanged);
            // 
            // effect3Label
            // 
            this.effect3Label.AutoSize = true;
            this.effect3Label.Location = new System.Drawing.Point(266, 24);
            this.effect3Label.Text = "3:";
            this.effect3Label.Name = "effect3Label";
            // 
            // effect3NumericUpDown
            // 
            this.effect3NumericUpDown.Location = new System.Drawing.Point(286, 20);
            this.effect3NumericUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.effect3NumericUpDown.Size = new System.Drawing.Size(80, 20);
            this.effect3NumericUpDown.Name = "effect3NumericUpDown";
            this.effect3NumericUpDown.ValueChanged += new System.EventHandler(this.OnEffectChanged);
            // 
            // effect4Label
            // 
            this.effect4Label.AutoSize = true;
            this.effect4Label.Location = new System.Drawing.Point(394, 24);
            this.effect4Label.Text = "4:";
            this.effect4Label.Name = "effect4Label";
            // 
            // effect4NumericUpDown
            // 
            this.effect4NumericUpDown.Location = new System.Drawing.Point(414, 20);
            this.effect4NumericUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.effect4NumericUpDown.Size = new System.Drawing.Size(80, 20);
            this.effect4NumericUpDown.Name = "effect4NumericUpDown";
            this.effect4NumericUpDown.ValueChanged += new System.EventHandler(this.OnEffectChanged);
            // 
            // userControlLabel
            // 
            this.userControlLabel.AutoSize = true;
            this.userControlLabel.Location = new System.Drawing.Point(10, 24);
            this.userControlLabel.Text = "Control:";
            this.userControlLabel.Name = "userControlLabel";
            // 
            // userControlNumericUpDown
            // 
            this.userControlNumericUpDown.Location = new System.Drawing.Point(62, 20);
            this.userControlNumericUpDown.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.userControlNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.userControlNumericUpDown.Name = "userControlNumericUpDown";
            // 
            // userWordLabel
            // 
            this.userWordLabel.AutoSize = true;
            this.userWordLabel.Location = new System.Drawing.Point(140, 24);
            this.userWordLabel.Text = "Word:";
            this.userWordLabel.Name = "userWordLabel";
            // 
            // userWordNumericUpDown
            // 
            this.userWordNumericUpDown.Hexadecimal = true;
            this.userWordNumericUpDown.Location = new System.Drawing.Point(180, 20);
            this.userWordNumericUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.userWordNumericUpDown.Size = new System.Drawing.Size(80, 20);
            this.userWordNumericUpDown.Name = "userWordNumericUpDown";
            // 
            // sendUserPacketButton
            // 
            this.sendUserPacketButton.Location = new System.Drawing.Point(280, 18);
            this.sendUserPacketButton.Size = new System.Drawing.Size(75, 23);
            this.sendUserPacketButton.Text = "Send";
            this.sendUserPacketButton.UseVisualStyleBackColor = true;
            this.sendUserPacketButton.Name = "sendUserPacketButton";
            this.sendUserPacketButton.Click += new System.EventHandler(this.OnSendUserPacketClick);
            // 
            // userStatusLabel
            // 
            this.userStatusLabel.AutoSize = true;
            this.userStatusLabel.Location = new System.Drawing.Point(10, 54);
            this.userStatusLabel.Text = "User status:";
            this.userStatusLabel.Name = "userStatusLabel";
            // 
            // userStatusTextBox
            // 
            this.userStatusTextBox.Location = new System.Drawing.Point(90, 51);
            this.userStatusTextBox.ReadOnly = true;
            this.userStatusTextBox.Size = new System.Drawing.Size(420, 20);
            this.userStatusTextBox.Name = "userStatusTextBox";
            // 
            // statusGroupBox
            // 
            this.statusGroupBox.Controls.Add(this.connectedLabel);
            this.statusGroupBox.Controls.Add(this.connectedValueLabel);
            this.statusGroupBox.Controls.Add(this.firmwareLabel);
            this.statusGroupBox.Controls.Add(this.firmwareValueLabel);
            this.statusGroupBox.Controls.Add(this.boardTypeLabel);
            this.statusGroupBox.Controls.Add(this.boardTypeValueLabel);
            this.statusGroupBox.Controls.Add(this.processTimeLabel);
            this.statusGroupBox.Controls.Add(this.processTimeValueLabel);
            this.statusGroupBox.Controls.Add(this.temperatureLabel);
            this.statusGroupBox.Controls.Add(this.temperatureValueLabel);
            this.statusGroupBox.Controls.Add(this.vccintLabel);
            this.statusGroupBox.Controls.Add(this.vccintValueLabel);
            this.statusGroupBox.Controls.Add(this.vccauxLabel);
            this.statusGroupBox.Controls.Add(this.vccauxValueLabel);
            this.statusGroupBox.Controls.Add(this.buttonPushedLabel);
            this.statusGroupBox.Controls.Add(this.buttonPushedValueLabel);
            this.statusGroupBox.Location = new System.Drawing.Point(12, 12);
            this.statusGroupBox.Size = new System.Drawing.Size(250, 220);
            this.statusGroupBox.TabStop = false;
            this.statusGroupBox.Text = "Status";
            this.statusGroupBox.Name = "statusGroupBox";
            // 
            // controlGroupBox
            // 
            this.controlGroupBox.Controls.Add(this.chainCheckBox);
            this.controlGroupBox.Controls.Add(this.inputGammaCheckBox);
            this.controlGroupBox.Controls.Add(this.outputGammaCheckBox);
            this.controlGroupBox.Controls.Add(this.boundingCheckBox);
            this.controlGroupBox.Controls.Add(this.dspCheckBox);
            this.controlGroupBox.Controls.Add(this.ackButtonLabel);
            this.controlGroupBox.Controls.Add(this.ackButtonComboBox);
            this.controlGroupBox.Controls.Add(this.lightButtonLabel);
            this.controlGroupBox.Controls.Add(this.lightButtonComboBox);
            this.controlGroupBox.Location = new System.Drawing.Point(12, 240);
            this.controlGroupBox.Size = new System.Drawing.Size(250, 205);
            this.controlGroupBox.TabStop = false;
            this.controlGroupBox.Text = "Control";
            this.controlGroupBox.Name = "controlGroupBox";
            // 
            // openPictureButton
            // 
            this.openPictureButton.Location = new System.Drawing.Point(275, 12);
            this.openPictureButton.Size = new System.Drawing.Size(110, 23);
            this.openPictureButton.Text = "Open picture...";
            this.openPictureButton.UseVisualStyleBackColor = true;
            this.openPictureButton.Name = "openPictureButton";
            this.openPictureButton.Click += new System.EventHandler(this.OnOpenPictureClick);
            // 
            // sourceLabel
            // 
            this.sourceLabel.AutoSize = true;
            this.sourceLabel.Location = new System.Drawing.Point(275, 45);
            this.sourceLabel.Text = "Source";
            this.sourceLabel.Name = "sourceLabel";
            // 
            // sourcePictureBox
            // 
            this.sourcePictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.sourcePictureBox.Location = new System.Drawing.Point(275, 62);
            this.sourcePictureBox.Size = new System.Drawing.Size(256, 256);
            this.sourcePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.sourcePictureBox.TabStop = false;
            this.sourcePictureBox.Name = "sourcePictureBox";
            // 
            // processedLabel
            // 
            this.processedLabel.AutoSize = true;
            this.processedLabel.Location = new System.Drawing.Point(545, 45);
            this.processedLabel.Text = "Processed";
            this.processedLabel.Name = "processedLabel";
            // 
            // processedPictureBox
            // 
            this.processedPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.processedPictureBox.Location = new System.Drawing.Point(545, 62);
            this.processedPictureBox.Size = new System.Drawing.Size(256, 256);
            this.processedPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.processedPictureBox.TabStop = false;
            this.processedPictureBox.Name = "processedPictureBox";
            // 
            // effectGroupBox
            // 
            this.effectGroupBox.Controls.Add(this.effect1Label);
            this.effectGroupBox.Controls.Add(this.effect1NumericUpDown);
            this.effectGroupBox.Controls.Add(this.effect2Label);
            this.effectGroupBox.Controls.Add(this.effect2NumericUpDown);
            this.effectGroupBox.Controls.Add(this.effect3Label);
            this.effectGroupBox.Controls.Add(this.effect3NumericUpDown);
            this.effectGroupBox.Controls.Add(this.effect4Label);
            this.effectGroupBox.Controls.Add(this.effect4NumericUpDown);
            this.effectGroupBox.Location = new System.Drawing.Point(275, 330);
            this.effectGroupBox.Size = new System.Drawing.Size(526, 55);
            this.effectGroupBox.TabStop = false;
            this.effectGroupBox.Text = "Effect";
            this.effectGroupBox.Name = "effectGroupBox";
            // 
            // userGroupBox
            // 
            this.userGroupBox.Controls.Add(this.userControlLabel);
            this.userGroupBox.Controls.Add(this.userControlNumericUpDown);
            this.userGroupBox.Controls.Add(this.userWordLabel);
            this.userGroupBox.Controls.Add(this.userWordNumericUpDown);
            this.userGroupBox.Controls.Add(this.sendUserPacketButton);
            this.userGroupBox.Controls.Add(this.userStatusLabel);
            this.userGroupBox.Controls.Add(this.userStatusTextBox);
            this.userGroupBox.Location = new System.Drawing.Point(275, 393);
            this.userGroupBox.Size = new System.Drawing.Size(526, 85);
            this.userGroupBox.TabStop = false;
            this.userGroupBox.Text = "User-defined packet";
            this.userGroupBox.Name = "userGroupBox";
            // 
            // openPictureDialog
            // 
            this.openPictureDialog.Filter = "Pictures|*.bmp;*.png;*.jpg;*.gif|All files|*.*";
            // 
            // ObiWanForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(815, 490);
            this.Controls.Add(this.statusGroupBox);
            this.Controls.Add(this.controlGroupBox);
            this.Controls.Add(this.openPictureButton);
            this.Controls.Add(this.sourceLabel);
            this.Controls.Add(this.sourcePictureBox);
            this.Controls.Add(this.processedLabel);
            this.Controls.Add(this.processedPictureBox);
            this.Controls.Add(this.effectGroupBox);
            this.Controls.Add(this.userGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "ObiWanForm";
            this.Text = "BaseRefDI";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.Load += new System.EventHandler(this.OnFormLoad);
            this.statusGroupBox.ResumeLayout(false);
            this.statusGroupBox.PerformLayout();
            this.controlGroupBox.ResumeLayout(false);
            this.controlGroupBox.PerformLayout();
            this.effectGroupBox.ResumeLayout(false);
            this.effectGroupBox.PerformLayout();
            this.userGroupBox.ResumeLayout(false);
            this.userGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.effect1NumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.effect2NumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.effect3NumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.effect4NumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userControlNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userWordNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.sourcePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.processedPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
