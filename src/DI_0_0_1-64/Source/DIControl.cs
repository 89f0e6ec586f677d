/*
 * A WinForms user control that shows one colored label per digital input channel of the module
 * held in a CIO, plus the combined input value in hex. The constructor stores the CIO and offline
 * flag and sets the colors, then runs designer setup and InitDI, which builds and positions the
 * channel labels and sizes the control. The host calls UpdateDI or UpdateAlarmDIO to poll the
 * device through the protocol classes, and SetColor repaints each label. For modules with
 * hasDIActive, a checkbox shows and writes the device's DI reverse flag. The activated field stops
 * the checkbox's own programmatic changes from being written back.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Protocol;

namespace LANNOTRA
{
    public class DICtrl : System.Windows.Forms.UserControl
    {
        //==============================================================================
        // Constructor
        //
        public string assemName = string.Empty;
        public string assemVer = string.Empty;
        public string protoVer = string.Empty;
        private System.Windows.Forms.Label lbReadDI;
        private System.Windows.Forms.Label lbDIHex;
        private System.Windows.Forms.Label lbDIDeci;
        private System.Windows.Forms.Label lbDIBitStatus;
        private System.Windows.Forms.CheckBox ckDIReverse;
        //----------------------------//
        CIO gIO;
        //----------------------------//
        bool OffLineFlag = false;
        /// <summary>
        /// Channel label colors used by SetColor. The "on" pair is bright lime with gray text and
        /// the "off" pair is dark green with light gray text.
        /// </summary>
        Color offColor;
        Color onColor;
        Color offForeColor;
        Color onForeColor;
        /// <summary>
        /// Stays false while GetDIReverse changes ckDIReverse.Checked, so that the
        /// CheckStateChanged handler ignores that change. It becomes true after the first read, and
        /// from then on only user clicks send a SetDIReverseFlag command.
        /// </summary>
        bool activated = false;
        //----------------------------//
        public DICtrl(CIO io, bool ifOffline)
        {
            //
            // Get the program information (name and version).
            //
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName myAssemName = myAssembly.GetName();
            assemName = myAssemName.Name;
            assemVer = myAssemName.Version.ToString();

            gIO = io;
            OffLineFlag = ifOffline;
            lbDI = new Label[gIO.module.diCh];
            //----------------------------------
            onColor = Color.Lime;
            onForeColor = Color.DimGray;
            offColor = Color.FromArgb(0,64, 0);
            offForeColor = Color.LightGray;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Must run after InitializeComponent, because InitDI positions its labels relative to
            // the designer-created labels and changes the checkbox's visibility and text.
            InitDI(gIO.module.diCh);
           
        }
       
        //==============================================================================
        // Clean up any resources being used.
        //
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbReadDI = new System.Windows.Forms.Label();
            this.lbDIHex = new System.Windows.Forms.Label();
            this.lbDIDeci = new System.Windows.Forms.Label();
            this.lbDIBitStatus = new System.Windows.Forms.Label();
            this.ckDIReverse = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // lbReadDI
            // 
            this.lbReadDI.Location = new System.Drawing.Point(20, 90);
            this.lbReadDI.Name = "lbReadDI";
            this.lbReadDI.Size = new System.Drawing.Size(94, 20);
            this.lbReadDI.Text = "DI Value";
            // 
            // lbDIHex
            // 
            this.lbDIHex.BackColor = System.Drawing.Color.DimGray;
            this.lbDIHex.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.lbDIHex.ForeColor = System.Drawing.Color.White;
            this.lbDIHex.Location = new System.Drawing.Point(120, 90);
            this.lbDIHex.Name = "lbDIHex";
            this.lbDIHex.Size = new System.Drawing.Size(116, 20);
            this.lbDIHex.Text = "0";
            this.lbDIHex.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lbDIDeci
            // 
            this.lbDIDeci.BackColor = System.Drawing.Color.DimGray;
            this.lbDIDeci.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.lbDIDeci.ForeColor = System.Drawing.Color.White;
            this.lbDIDeci.Location = new System.Drawing.Point(287, 90);
            this.lbDIDeci.Name = "lbDIDeci";
            this.lbDIDeci.Size = new System.Drawing.Size(116, 20);
            this.lbDIDeci.Text = "0";
            this.lbDIDeci.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.lbDIDeci.Visible = false;
            // 
            // lbDIBitStatus
            // 
            this.lbDIBitStatus.Location = new System.Drawing.Point(20, 36);
            this.lbDIBitStatus.Name = "lbDIBitStatus";
            this.lbDIBitStatus.Size = new System.Drawing.Size(83, 20);
            this.lbDIBitStatus.Text = "DI Bit Status";
            // 
            // ckDIReverse
            // 
            this.ckDIReverse.Checked = true;
            this.ckDIReverse.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckDIReverse.Location = new System.Drawing.Point(20, 10);
            this.ckDIReverse.Name = "ckDIReverse";
            this.ckDIReverse.Size = new System.Drawing.Size(146, 19);
            this.ckDIReverse.TabIndex = 119;
            this.ckDIReverse.Text = "Reverse DI State ";
            this.ckDIReverse.Visible = false;
            this.ckDIReverse.CheckStateChanged += new System.EventHandler(this.ckDIReverse_CheckStateChanged);
            // 
            // DICtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.ckDIReverse);
            this.Controls.Add(this.lbDIBitStatus);
            this.Controls.Add(this.lbDIDeci);
            this.Controls.Add(this.lbReadDI);
            this.Controls.Add(this.lbDIHex);
            this.Name = "DICtrl";
            this.Size = new System.Drawing.Size(583, 242);
            this.ResumeLayout(false);
        }
        #endregion
        //==============================================================================

        private System.ComponentModel.IContainer components = null;
       
        //==============================================================================
        // Initialize "component" and "Control"
        //
        Label[] lbDI;
        
        private void InitDI(int diCh)
        {
            try
            {
                // Layout constants in pixels. diL is the left edge of a single channel row, and
                // diT is the top used for the single-channel layout. controlW plus space gives a
                // 75-pixel step per channel, and objVS is the row pitch for more than 8 channels.
                int diL = 127, diT = 10, statusL = 20, controlW = 60;
                int space = 15, objH = 18, objVS = 25;

                //=======================================
                //18_06_05, 有pDO設定的模組, Active pDO的功能
                ckDIReverse.Visible = gIO.module.hasDIActive;
                if (gIO.module.hasDIActive)
                {
                    // Appends " (INIT*)" unless the ID contains "ZT" or starts with "20". An ID
                    // shorter than two characters throws in Substring, which lands in the catch
                    // below and skips the rest of the layout.
                    if (gIO.module.ID.IndexOf("ZT") < 0 && gIO.module.ID.Substring(0, 2) != "20")
                    {
                        ckDIReverse.Text = ckDIReverse.Text + " (INIT*)";
                    }

                    // Reads the current reverse flag from the device so the checkbox starts in
                    // sync. This only works because activated is still false here.
                    GetDIReverse();
                    // Moves the single-channel layout below the checkbox. With the designer values
                    // (top 10, height 19) this gives diT = 39. The multi-channel branches keep
                    // lbDIBitStatus at its designer top of 36.
                    diT = ckDIReverse.Top + ckDIReverse.Height + 10;
                }

                //=======================================
                int i;
                lbDI = new System.Windows.Forms.Label[diCh];

                // A single channel is drawn right after the "DI Bit Status" caption, at x = 20 +
                // 83 = 103, and the hex value row is hidden.
                if (diCh == 1) //PIR
                {
                    i = 0;
                    lbDIBitStatus.Top = diT;
                    lbDI[i] = new Label();
                    lbDI[i].Width = controlW;
                    lbDI[i].Height = objH;
                    lbDI[i].Name = "DI_" + i;
                    lbDI[i].Text = "CH:" + string.Format("{0:D2}", i);
                    if (gIO.module.ID.IndexOf("PIR") >= 0)
                    {
                        lbReadDI.Text = "PIR Status";
                    }
                    lbDI[i].ForeColor = Color.White;
                    lbDI[i].BackColor = offColor;
                    lbDI[i].Location = new System.Drawing.Point(lbDIBitStatus.Left + lbDIBitStatus.Width, lbDIBitStatus.Top);

                    lbReadDI.Visible = false;
                    lbDIHex.Visible = false;

                    this.Controls.Add(this.lbDI[i]);
                }
                else if (diCh >1 && diCh <= 8)
                {
                    // For 2 to 8 channels, all labels go in one row at x = 127 + i * 75. For
                    // example, channel 7 ends up at x = 652, on the caption's row.
                    for (i = 0; i < diCh; i++)
                    {
                        lbDI[i] = new Label();
                        lbDI[i].Width = controlW;
                        lbDI[i].Height = objH;
                        lbDI[i].Name = "DI_" + i;
                        lbDI[i].Text = "CH:" + string.Format("{0:D2}", i);
                        lbDI[i].ForeColor = Color.White;
                        lbDI[i].BackColor = offColor;
                        lbDI[i].Location = new System.Drawing.Point(diL + i * (lbDI[i].Width + space), lbDIBitStatus.Top);

                        this.Controls.Add(this.lbDI[i]);
                    }

                    //DI Hex, Deci
                    lbReadDI.Location = new System.Drawing.Point(statusL, lbDI[diCh - 1].Top + lbDI[diCh - 1].Height + 10);
                    lbDIHex.Location = new System.Drawing.Point(lbDI[0].Left, lbReadDI.Top);
                    this.Height = lbReadDI.Top + lbReadDI.Height + 10;
                }
                //SOP
                else
                {
                    // Used for more than 8 channels, and also when diCh is 0 or negative. In that
                    // case the loop does nothing, lbDI[diCh - 1] throws, and the catch reports it.
                    // Labels wrap every 8 channels: channel 10 gets x = 20 + 2 * 75 = 170 and y =
                    // 36 + 20 + 10 + 1 * 25 = 91.
                    for (i = 0; i < diCh; i++)
                    {
                        lbDI[i] = new Label();
                        lbDI[i].Width = controlW;
                        lbDI[i].Height = objH;
                        lbDI[i].Name = "DI_" + i;
                        lbDI[i].Text = "CH:" + string.Format("{0:D2}", i);
                        lbDI[i].ForeColor = Color.White;
                        lbDI[i].BackColor = offColor;
                        lbDI[i].Location = new System.Drawing.Point(statusL + i % 8 * (lbDI[i].Width + space), lbDIBitStatus.Top + lbDIBitStatus.Height + 10 + i / 8 * objVS);

                        this.Controls.Add(this.lbDI[i]);
                    }


                    //DI Hex, Deci
                    lbReadDI.Location = new System.Drawing.Point(statusL, lbDI[diCh - 1].Top + lbDI[diCh - 1].Height + 10);
                    // Here the hex label follows the "DI Value" caption, at x = 20 + 94 + 10 =
                    // 124, instead of aligning with channel 0.
                    lbDIHex.Location = new System.Drawing.Point(lbReadDI.Left + lbReadDI.Width + 10, lbReadDI.Top);
                }

                if (diCh == 1) //PIR
                {
                    i = 0;
                    this.Height = lbDI[i].Top + lbDI[i].Height + 10;              
                    this.Width = lbDI[i].Left + lbDI[i].Width + 30;
                }
                else
                {
                    this.Height = lbReadDI.Top + lbReadDI.Height + 10;
                   
                    // With up to 4 channels the hex label is the widest item, so the width follows
                    // it. Wider rows are sized from the last channel label plus a margin.
                    if (diCh <= 4)
                        this.Width = lbDIHex.Left + lbDIHex.Width + 20;
                    else
                        this.Width = lbDI[diCh - 1].Left + lbDIHex.Width + 80;
                }
            }
            catch (Exception ee)
            {
                // Exceptions are reported through EventCenter rather than thrown. Any labels
                // already added stay on the control.
                EventCenter.Raise(ee.Message, "InitDI failed ");
            }
        }

        //==============================================================================
        //
        //
        //******************************************************************************
        // Function ==================================================================
        //******************************************************************************
        // Update Digit_in ================================================================
        public short UpdateDI()
        {
            short err = 0;
            uint buffer = 0;
            // ReadDI fills one byte per channel here, while buffer receives the packed value that
            // is shown as text.
            byte[] diVals = new byte[gIO.module.diCh];

            CmdDebug debug = new CmdDebug("ReadDI");
            if (!OffLineFlag)
            {
                err = DIOProtocol.ReadDI(gIO, ref debug, ref buffer, diVals);

                // The number of hex digits follows the channel count: 2, 4 or 8. For example,
                // buffer 5 on an 8-channel module shows "05h".
                if (gIO.module.diCh <= 8)
                    lbDIHex.Text = string.Format("{0:X2}h", buffer);
                if (gIO.module.diCh > 8 && gIO.module.diCh <= 16)
                    lbDIHex.Text = string.Format("{0:X4}h", buffer);
                if (gIO.module.diCh > 16)
                    lbDIHex.Text = string.Format("{0:X8}h", buffer);
                //16 DI, Hex @ 2018_11_07
                lbDIDeci.Text = string.Format("{0}", buffer);

                // Each channel label is repainted from its own byte. The packed buffer is not
                // decoded here.
                for (int i = 0; i < gIO.module.diCh; i++)
                    SetColor(lbDI[i], diVals[i]);
            }
            else
            {
                // Offline, only the local variables are cleared. The labels keep their last colors
                // and text, and the method returns 0.
                buffer = 0;
                for (int i = 0; i < gIO.module.diCh; i++)
                    diVals[i] = 0;
            }
            return err;
        }

        //------------------------------------------------------------
        private void GetDIReverse()
        {
            CmdDebug cmdDebug = new CmdDebug("");
            short err = -1;
            short isReverse = 0;
            // The error code from GetDIReverseFlag is not checked. Any nonzero isReverse counts as
            // reversed, including the default 0 left by a failed read.
            if (gIO.module.hasDIActive)
            {
                activated = false;
                cmdDebug = new CmdDebug("GetDIReverseFlag");
                err = DIOProtocol.GetDIReverseFlag(gIO, ref cmdDebug, ref isReverse);
                if (isReverse == 0)
                {
                    ckDIReverse.Checked = false;
                }
                else
                {
                    ckDIReverse.Checked = true;
                }
                activated = true;
            }
        }

        //==============================================================================
        // Update Digit_in M and DO Alarm/Safe status ==============================================
        public short UpdateAlarmDIO(ref short alarmMode, ref short doVal, ref short diVal)
        {
            byte[] doVals = new byte[gIO.module.doCh];
            byte[] diVals = new byte[gIO.module.diCh];
            short err = 0;

            CmdDebug debug = new CmdDebug("GetAlarmStatus_DIO");
            if (!OffLineFlag)
            {
                // Reads the alarm mode and the DO and DI bit masks in one call. The ref values go
                // back to the caller even on error, but the labels are only updated when err is 0.
                err = AIProtocol.GetSimpleAI_AlarmStatus_DIO(gIO, ref debug, ref alarmMode, ref doVal, ref diVal);
                if (err == 0)
                {
                    // Expands the packed diVal into one byte per channel, so SetColor can handle
                    // it just like in UpdateDI.
                    Protocol.toBinary((ushort)diVal, gIO.module.diCh, diVals);
                    
                    if (gIO.module.diCh <= 8)
                        lbDIHex.Text = string.Format("{0:X2}h", diVal);
                    if (gIO.module.diCh > 8 && gIO.module.diCh <= 16)
                        lbDIHex.Text = string.Format("{0:X4}h", diVal);
                    if (gIO.module.diCh > 16)
                        lbDIHex.Text = string.Format("{0:X8}h", diVal);
                   
                    lbDIDeci.Text = string.Format("{0}", diVal);
                    for (int i = 0; i < gIO.module.diCh; i++)
                        SetColor(lbDI[i], diVals[i]);
                }
            }
            return err;
        }
        //******************************************************************************
        //==============================================================================

        //==============================================================================
        //18_06_05, 有pDO設定的模組, Active pDO的功能
        private void ckDIReverse_CheckStateChanged(object sender, EventArgs e)
        {
            short err = -1;
            CmdDebug cmdDebug = new CmdDebug("");
            // Ignores the changes made by GetDIReverse, including those during InitDI, so the flag
            // just read is not written back.
            if (activated)
            {
                if (gIO.module.hasDIActive)
                {
                    cmdDebug = new CmdDebug("SetDIReverseFlag");
                    cmdDebug.cmdType = 1;
                    if (ckDIReverse.Checked)
                        err = DIOProtocol.SetDIReverseFlag(gIO, ref cmdDebug, 1);
                    else
                        err = DIOProtocol.SetDIReverseFlag(gIO, ref cmdDebug, 0);

                    //20171019
                    if (err == 0)
                    {
                        // IDs starting with "Z" or "tZT" skip the re-read after a successful
                        // write. For "tZT" modules, a message also asks for a power reset. Every
                        // other module, and every failed write, re-reads the flag so the checkbox
                        // shows the device's actual state.
                        if (gIO.module.ID.Substring(0, 1) == "Z" || gIO.module.ID.Substring(0, 3) == "tZT")
                        {
                            //ET7015, ET7016, ET7063 (cmdDebug.toString responseVal 0 00 00)
                            if (gIO.module.ID.Substring(0, 3) == "tZT")
                            {
                                MessageBox.Show("Please reset the power to make DI Reverse settings effective");
                            }
                        }
                        else
                            GetDIReverse();
                    }
                    else
                        GetDIReverse();
                }
            }
        }

        //------------------------------------------------------------------------------
        private void SetColor(Label di, byte on)
        {
            // Only a value of exactly 1 counts as on. Any other byte shows the off colors. The off
            // text is LightGray, not the White that InitDI sets at creation, so labels change
            // shade on the first update.
            if (on == 1)
            {
                di.BackColor = onColor;
                di.ForeColor = onForeColor;
            }
            else
            {
                di.BackColor = offColor;
                di.ForeColor = offForeColor;
            }
        }

    }

}
