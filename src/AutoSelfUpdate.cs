/*
 * A startup window checks which update files are out of date and then hands control to a separate
 * update program. On Load it starts a background thread that compares the server's version table
 * with the local INI version file and builds `downloadList` from the entries that differ. If
 * nothing differs, it swaps in a pending config file, starts the program named by
 * `dau.GetOMSAutoUpdate_appName()` and exits. Otherwise a delegate shows `StatusForm` modally on a
 * thread-pool thread. The form's close event then either ends the process or continues to the same
 * hand-off.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Threading;
using OMS_AutoSelfUpdate.iTEC21OMS_AutoUpdate;

namespace OMS_AutoSelfUpdate
{
	/// <summary>
	/// AutoSelfUpdate에 대한 요약 설명입니다.
	/// </summary>
	public class AutoSelfUpdate : System.Windows.Forms.Form
    {
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label labNotice;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Source of the version table, the version file name and the program to start next;
        /// `StatusForm` creates its own separate instance.
        /// </summary>
        private AutoUpdate dau = new AutoUpdate();
        private IniProcess ini = new IniProcess();
        private delegate void NoticeDelegate(string m_notice);
        private delegate void VoidDelegate();

        /// <summary>
        /// Created and shown on the thread-pool thread in `ShowStatusForm`, so its window handle
        /// belongs to that thread rather than to this form's thread.
        /// </summary>
        private StatusForm statusForm;

        private Thread threadStart;

        /// <summary>
        /// Set once by `GetAutoUpdate` before `StatusForm` is created; an empty array means no
        /// download is needed.
        /// </summary>
        private string[] downloadList;  // 다운로드 리스트 FileList

        #region Message
        private string _M_01
        {
            get
            {
                return "OMS Program SelfUpdate 사용자 종료합니다.";
            }
        }
        private string _M_02
        {
            get
            {
                return "OMS 프로그램이 업데이트 되어야 OMS가 실행 가능합니다.\n\n다시 OMS를 실행하여 주십시오.";
            }
        }
        private string _M_03
        {
            get
            {
                return "정상적인 업데이트를 완료하였습니다.";
            }
        }
        private string _M_04
        {
            get
            {
                return "OMS Program SelfUpdate Checking Start...";
            }
        }
        private string _M_05
        {
            get
            {
                return "AutoUpdate 프로그램 업데이트 항목을 체크 중 입니다.";
            }
        }
        private string _M_06
        {
            get
            {
                return "AutoUpdate 프로그램 업데이트 항목 가져오기 오류입니다.\n\n관리자에게 문의하여 주십시오.";
            }
        }
        /// <summary>
        /// `{0}` is filled with `downloadList.Length` in `GetAutoUpdate`.
        /// </summary>
        private string _M_07
        {
            get
            {
                return "AutoUpdate 프로그램 업데이트 항목은 총 {0}개 입니다.";
            }
        }
        private string _M_08
        {
            get
            {
                return "AutoSelfUpdate을 종료하고 AutoUpdate 프로그램을 새로운 프로세스를 시작중입니다.";
            }
        }
        #endregion

        public AutoSelfUpdate()
		{
            InitializeComponent();
        }

        /// <summary>
        /// 사용 중인 모든 리소스를 정리합니다.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form 디자이너에서 생성한 코드
        /// <summary>
        /// 디자이너 지원에 필요한 메서드입니다.
        /// 이 메서드의 내용을 코드 편집기로 수정하지 마십시오.
        /// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoSelfUpdate));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.labNotice = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(135, 59);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(190, 70);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            // 
            // labNotice
            // 
            this.labNotice.Location = new System.Drawing.Point(77, 169);
            this.labNotice.Name = "labNotice";
            this.labNotice.Size = new System.Drawing.Size(316, 33);
            this.labNotice.TabIndex = 9;
            this.labNotice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // AutoSelfUpdate
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(456, 266);
            this.ControlBox = false;
            this.Controls.Add(this.labNotice);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "AutoSelfUpdate";
            this.Text = "Optical Management System SelfUpdate";
            this.Load += new System.EventHandler(this.AutoSelfUpdate_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

		/// <summary>
		/// 해당 응용 프로그램의 주 진입점입니다.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new AutoSelfUpdate());
		}

        private void AutoSelfUpdate_Load(object sender, System.EventArgs e)
        {
            // Fixed screen position; it replaces whatever the designer's start position produced.
            this.Location = new Point(282, 230);            
            GetStartThreadStart();
        }

        #region "ThreadStart & Process Closed"
        private void GetStartThreadStart()
        {
            // A background thread lets `Load` return so the form can paint and show notices while
            // the version scan blocks.
            threadStart = new Thread(new ThreadStart(GetAutoUpdate));
            threadStart.Start();
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Tests `WParam` against the Escape code, so Escape ends the process through
            // `GetClose`; other keys fall through to the base handling.
            if (msg.WParam.ToInt32() == (int)Keys.Escape)
            {
                GetClose();
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Reached from the UI thread (Escape), the scan thread (failed scan) and the status-close
        /// path; `Environment.Exit` ends every thread, so no caller continues past this call.
        /// </summary>
        private void GetClose()
        {
            SetNotice(_M_01);
            MessageBox.Show(_M_02, "AutoSelfUpdate", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Thread.Sleep(50);
            Environment.Exit(0);
        }
        #endregion

        //Notice Message Print
        private void SetNotice(string m_notice)
        {
            // Calls may arrive from worker threads. `BeginInvoke` posts the same method back to
            // the form's thread without waiting, so notices are applied in the order they were
            // posted.
            if (labNotice.InvokeRequired)
            {
                NoticeDelegate del = new NoticeDelegate(SetNotice);
                this.BeginInvoke(del, new object[] { m_notice });
            }
            else
            {
                labNotice.Text = m_notice;
            }
        }

        #region "StatusForm 관련"

        public void ShowStatusForm()
        {
            // Runs on the thread-pool thread started in `GetAutoUpdate`; `ShowDialog` runs a
            // message loop there and blocks that thread until the status form closes.
            statusForm = new StatusForm(downloadList);
            statusForm.statusFormClose += new StatusForm.statusFormCloseHandler(statusForm_statusFormClose);
            statusForm.ShowDialog();
        }

        public void CloseStatusForm()
        {
            // Posts itself to the status form's own thread when called from another thread,
            // because `Close` and `Dispose` must run on the thread that owns the window.
            if (statusForm.InvokeRequired)
            {
                MethodInvoker del = new MethodInvoker(CloseStatusForm);
                statusForm.BeginInvoke(del);
            }
            else
            {
                statusForm.Close();
                statusForm.Dispose();
            }
        }

        /// <summary>
        /// `false` means the download failed or was cancelled, and the process ends. `true` means
        /// all files and versions were written, and the code moves on to the config swap and the
        /// hand-off.
        /// </summary>
        private void statusForm_statusFormClose(bool m_closeBit)
        {
            //파일 다운로드 성공여부
            if (m_closeBit == false)
            {
                CloseStatusForm();
                GetClose();
            }
            else
            {
                SetNotice(_M_03);
                GetSelfProcessClose();
            }
        }
        #endregion

        #region "Update 필요여부 체크"
        private void GetAutoUpdate()
        {
            SetNotice(_M_04);
            SetNotice(_M_05);

            // A null table leads to an error box and `GetClose`, which exits, so the loop and the
            // code after it are not reached in that case.
            DataSet dsVersion = dau.GetVersionAutoUpdateScaning();

            string m_downloadFile = string.Empty;

            string s_Path = Application.StartupPath + "\\" + dau.GetOMS_VersionFile();


            if (dsVersion == null)
            {
                MessageBox.Show(_M_06, "AutoSelfUpdate", MessageBoxButtons.OK, MessageBoxIcon.Error);
                GetClose();
            }
            else
            {
                foreach (DataRow dr in dsVersion.Tables["dsVersionAutoUpdate"].Rows)
                {
                    SetNotice(dr["FileName"].ToString() + " - " + dr["Version"].ToString());

                    // A row counts as outdated when its `Version` text differs from the value
                    // stored under its `FileName` in the `VersionAutoUpdate` section, including
                    // when that key has no value yet.
                    if (dr["Version"].ToString() != ini.IniReadValue("VersionAutoUpdate", dr["FileName"].ToString(), s_Path))
                    {
                        // Outdated names are joined with `$`. Example: A.dll v2 against stored v1,
                        // B.dll v1 against v1, and C.exe v3 with no key give "A.dll$C.exe".
                        if (m_downloadFile.Length == 0)
                        {
                            m_downloadFile = dr["FileName"].ToString();
                        }
                        else
                        {
                            m_downloadFile = m_downloadFile + "$" + dr["FileName"].ToString();
                        }
                    }
                }    
            }
            
            if (m_downloadFile.Length != 0)
            {
                // "A.dll$C.exe" splits into two names, so the notice reports 2. A file name
                // containing `$` would split into extra entries.
                downloadList = m_downloadFile.Split('$');
            }
            else
            {
                downloadList = new string[0];
            }

            SetNotice(string.Format(_M_07, downloadList.Length));
            
            //업데이트 필요가 없음
            if (downloadList.Length == 0)
            {
                GetSelfProcessClose();
            }
            else
            {
                //업데이트가 필요함
                VoidDelegate del = new VoidDelegate(GetFileDownload);
                // `BeginInvoke` on the delegate runs `GetFileDownload` on a thread-pool thread,
                // and this scan thread then finishes.
                del.BeginInvoke(null, null);
            }
        }
        #endregion

        private void GetSelfProcessClose()
        {
            SetNotice("환경설정 파일을 설정 중 입니다.");

            // If a pending `.omsc` file exists, the current `OMS_Client.exe.config` is deleted and
            // the `.omsc` file is renamed to take its place. The delete comes first because
            // `MoveTo` fails when the target already exists.
            FileInfo fi1 = new FileInfo(Application.StartupPath + "\\OMS_Client.omsc");

            if (fi1.Exists)
            {
                FileInfo fi2 = new FileInfo(Application.StartupPath + "\\OMS_Client.exe.config");
                fi2.Delete();

                fi1.MoveTo(Application.StartupPath + "\\OMS_Client.exe.config");
            }

            SetNotice(_M_08);

            // The working directory is the startup folder, so the next program resolves relative
            // paths from there. This process then exits immediately.
            ProcessStartInfo pi = new ProcessStartInfo(dau.GetOMSAutoUpdate_appName());

            pi.WorkingDirectory = Path.GetDirectoryName(Application.StartupPath + "\\");

            Process.Start(pi);
            Environment.Exit(0);
        }

        #region "GetFileDownload ThreadStart"
        /// <summary>
        /// Runs on the thread-pool thread and stays blocked in `ShowDialog` until the status form
        /// closes.
        /// </summary>
        private void GetFileDownload()
        {
            ShowStatusForm();
        }
        #endregion
    }
}
