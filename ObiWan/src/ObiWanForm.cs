using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace ObiWan
{
    /// <summary>
    /// Main window. Shows the board status, sends a picture and shows the processed picture beside
    /// it, and sets the control word, the effect values and user-defined packets. The adapter is
    /// named by the AdapterMac setting in the program's config file.
    /// </summary>
    public partial class ObiWanForm : Form
    {
        private XilinxDevice xilinxDevice;

        public ObiWanForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The device starts once the window has its handle, since its events are marshalled to the
        /// window with BeginInvoke.
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            xilinxDevice = new XilinxDevice(ConfigurationManager.AppSettings["AdapterMac"]);
            // BuildControlPacket reads the effect values, so they are set before any picture is sent.
            xilinxDevice.Effect = EffectValues();
            xilinxDevice.OnUpdateStatus += new UpdateStatusHandler(OnUpdateStatus);
            xilinxDevice.OnUpdateUserStatus += new UpdateUserStatusHandler(OnUpdateUserStatus);
            xilinxDevice.OnNewImage += new NewImageHandler(OnNewImage);
        }

        private int[] EffectValues()
        {
            return new int[] { (int)effect1NumericUpDown.Value, (int)effect2NumericUpDown.Value,
                (int)effect3NumericUpDown.Value, (int)effect4NumericUpDown.Value };
        }

        #region ----- DEVICE EVENTS (daemon thread) -----
        private void OnUpdateStatus(XilinxDevice.StatusInfo status)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                connectedValueLabel.Text = status.Connected ? "Connected" : "Disconnected";
                firmwareValueLabel.Text = String.Format("{0:0.0}", status.FirmwareVersion);
                boardTypeValueLabel.Text = status.BoardType;
                processTimeValueLabel.Text = status.ProcessTime.ToString();
                temperatureValueLabel.Text = String.Format("{0:0.0} °C", status.Temperature);
                vccintValueLabel.Text = String.Format("{0:0.00} V", status.VCCINT);
                vccauxValueLabel.Text = String.Format("{0:0.00} V", status.VCCAUX);
                buttonPushedValueLabel.Text = status.ButtonPushed.ToString();
            }));
        }

        private void OnUpdateUserStatus(byte[] userStatus)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                userStatusTextBox.Text = BitConverter.ToString(userStatus).Replace("-", " ");
            }));
        }

        private void OnNewImage(Bitmap processedImage)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                processedPictureBox.Image = processedImage;
            }));
        }
        #endregion

        //Event handlers

        private void OnOpenPictureClick(object sender, EventArgs e)
        {
            if (openPictureDialog.ShowDialog() == DialogResult.OK)
            {
                Bitmap picture = new Bitmap(openPictureDialog.FileName);
                sourcePictureBox.Image = picture;
                processedPictureBox.Image = null;
                xilinxDevice.WriteImage(picture);
            }
        }

        /// <summary>
        /// Any check box or button choice rebuilds the whole control word.
        /// </summary>
        private void OnControlChanged(object sender, EventArgs e)
        {
            xilinxDevice.SetControl(chainCheckBox.Checked, inputGammaCheckBox.Checked, outputGammaCheckBox.Checked,
                boundingCheckBox.Checked, dspCheckBox.Checked, (XilinxDevice.BUTTON)ackButtonComboBox.SelectedItem,
                (XilinxDevice.BUTTON)lightButtonComboBox.SelectedItem);
        }

        private void OnEffectChanged(object sender, EventArgs e)
        {
            xilinxDevice.Effect = EffectValues();
            xilinxDevice.SendControl();
        }

        private void OnSendUserPacketClick(object sender, EventArgs e)
        {
            ushort word = (ushort)userWordNumericUpDown.Value;
            xilinxDevice.SendUserDefinedPacket((byte)userControlNumericUpDown.Value, new byte[] { (byte)(word >> 8), (byte)word });
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            xilinxDevice.Close();
        }
    }
}
