/*
 * A modal download window fetches the files named in `downloadList` from the folder URL given by
 * `dau.GetAutoUpdatePath()` into the startup folder. A worker thread started on Load makes two
 * passes. The first requests each file only to record its `ContentLength` in `fileSizeList`. The
 * second streams each file to disk in 1 KB chunks and reports per-file and overall progress
 * through setters that marshal onto the form's thread. On success it writes the new versions to
 * the INI file and raises `statusFormClose(true)`. An exception, or Cancel (which aborts the
 * worker), raises `false` instead, and the subscriber decides what happens next.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Net;
using OMS_AutoSelfUpdate.iTEC21OMS_AutoUpdate;
using System.Threading;

namespace OMS_AutoSelfUpdate
{
    /// <summary>
    /// StatusForm에 대한 요약 설명입니다.
    /// </summary>
    public class StatusForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.ProgressBar progressBarFile;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label labelTotal;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.ProgressBar progressBarTotal;
        private System.ComponentModel.Container components = null;

        private AutoUpdate dau = new AutoUpdate();

        private delegate void BoolDelegate(bool value);
        private delegate void IntDelegate(int value);
        private delegate void StringDelegate(string value);

        private string[] downloadList;  // 다운로드 리스트 FileList
        /// <summary>
        /// Filled in the first pass. An entry is -1 when the server sent no length, and
        /// `GetAllFileSize` adds that -1 into the total as it stands.
        /// </summary>
        private long[] fileSizeList;    // 다운로드 리스트 파일의 사이즈 Array
        
        private Thread threadSelfDownload;

        public delegate void statusFormCloseHandler(bool m_closeBit);

        public event statusFormCloseHandler statusFormClose;

        /// <summary>
        /// Raises the event only when a handler is attached; with none, the outcome is dropped.
        /// </summary>
        public virtual void OnSend(bool m_closeBit)
        {
            if (statusFormClose != null)
            {
                statusFormClose(m_closeBit);
            }
        }

        public StatusForm(string[] m_downloadList)
        {
            InitializeComponent();
            downloadList = m_downloadList;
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
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelFile = new System.Windows.Forms.Label();
            this.progressBarFile = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.labelTotal = new System.Windows.Forms.Label();
            this.labelTitle = new System.Windows.Forms.Label();
            this.progressBarTotal = new System.Windows.Forms.ProgressBar();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.labelFile);
            this.panel1.Controls.Add(this.progressBarFile);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.labelTotal);
            this.panel1.Controls.Add(this.labelTitle);
            this.panel1.Controls.Add(this.progressBarTotal);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(448, 182);
            this.panel1.TabIndex = 4;
            // 
            // labelFile
            // 
            this.labelFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.labelFile.Location = new System.Drawing.Point(8, 40);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(434, 23);
            this.labelFile.TabIndex = 5;
            // 
            // progressBarFile
            // 
            this.progressBarFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarFile.Location = new System.Drawing.Point(8, 72);
            this.progressBarFile.Name = "progressBarFile";
            this.progressBarFile.Size = new System.Drawing.Size(434, 16);
            this.progressBarFile.TabIndex = 4;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(188, 152);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "취소(&C)";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // labelTotal
            // 
            this.labelTotal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTotal.Location = new System.Drawing.Point(8, 120);
            this.labelTotal.Name = "labelTotal";
            this.labelTotal.Size = new System.Drawing.Size(434, 23);
            this.labelTotal.TabIndex = 2;
            // 
            // labelTitle
            // 
            this.labelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTitle.Location = new System.Drawing.Point(8, 8);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(432, 23);
            this.labelTitle.TabIndex = 1;
            this.labelTitle.Text = "다운로드창";
            // 
            // progressBarTotal
            // 
            this.progressBarTotal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarTotal.Location = new System.Drawing.Point(8, 96);
            this.progressBarTotal.Name = "progressBarTotal";
            this.progressBarTotal.Size = new System.Drawing.Size(434, 16);
            this.progressBarTotal.TabIndex = 0;
            // 
            // StatusForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(448, 182);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "StatusForm";
            this.Text = "다운로드";
            this.Load += new System.EventHandler(this.StatusForm_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void StatusForm_Load(object sender, System.EventArgs e)
        {
            this.Location = new Point(286, 80);
            // The download runs off the form's thread so the dialog stays responsive and Cancel
            // can be clicked.
            GetDownloadThreadStart();
        }

        private void GetDownloadThreadStart()
        {
            threadSelfDownload = new Thread(new ThreadStart(GetFileDownload));
            threadSelfDownload.Start();
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            // 다운로드를 멈춘 뒤 취소를 알림
            threadSelfDownload.Abort();
            threadSelfDownload.Join();
            OnSend(false);
        }

        private void SetLabelFile(string value)
        {
            // Each `SetX` method uses this pattern: a call from the worker thread re-posts itself
            // through `BeginInvoke` and returns at once; on the form's thread it sets the control
            // directly.
            if (labelFile.InvokeRequired)
            {
                StringDelegate del = new StringDelegate(SetLabelFile);
                this.BeginInvoke(del, new object[] { value });
            }
            else
            {
                labelFile.Text = value;
            }
        }
        private void SetLabelTotal(string value)
        {
            if (labelTotal.InvokeRequired)
            {
                StringDelegate del = new StringDelegate(SetLabelTotal);
                this.BeginInvoke(del, new object[] { value });
            }
            else
            {
                labelTotal.Text = value;
            }
        }

        private void SetLabelTitle(string value)
        {
            if (labelTitle.InvokeRequired)
            {
                StringDelegate del = new StringDelegate(SetLabelTitle);
                this.BeginInvoke(del, new object[] { value });
            }
            else
            {
                labelTitle.Text = value;
            }
        }

        private void SetProgressBarFile(int value)
        {
            if (progressBarFile.InvokeRequired)
            {
                IntDelegate del = new IntDelegate(SetProgressBarFile);
                this.BeginInvoke(del, new object[] { value });
            }
            else
            {
                progressBarFile.Value = value;
            }
        }

        private void SetProgressBarTotal(int value)
        {
            if (progressBarTotal.InvokeRequired)
            {
                IntDelegate del = new IntDelegate(SetProgressBarTotal);
                this.BeginInvoke(del, new object[] { value });
            }
            else
            {
                progressBarTotal.Value = value;
            }
        }

        private void SetStatus(int currCount, int totalCount, long currSize, long currSizeForThisFile, long totalSize, long currFileSize, string currFileName)
        {
            // 서버가 크기를 알려주지 않은 파일(ContentLength -1)은 0%, 100%를 넘지 않음
            int totalPercentage = (totalSize > 0) ? (int)Math.Min(100, 100 * currSize / totalSize) : 0;
            // Example: totalSize 2048 and currSize 512 give 25%. The product `100 * currSize` is
            // computed in `long` before dividing, so it does not truncate to 0 first.
            int currPercentage = (currFileSize > 0) ? (int)Math.Min(100, 100 * currSizeForThisFile / currFileSize) : 0;

            SetLabelFile(string.Format("{0} 파일 다운로드중. {1}% 완료", currFileName, currPercentage));
            SetLabelTotal(string.Format("전체 {0}% 완료. ({1}/{2}개 진행중) {3}/{4} KByte", totalPercentage, currCount, totalCount, currSize, totalSize));
            SetProgressBarFile(currPercentage);
            SetProgressBarTotal(totalPercentage);
            
            // Adds a 2 ms pause for every 1024-byte chunk written, pacing how fast updates are
            // posted to the form.
            Thread.Sleep(2);
        }
        // 서버로부터 파일다운로드
        private void GetFileDownload()
        {
            try
            {
                SetLabelTitle("다운로드할 파일목록과 크기를 가져옵니다.");
                // First pass: one full request per file, closed right after reading the length.
                // This yields the size array that the total percentage depends on.
                fileSizeList = new long[downloadList.Length];

                string autoUpdatePath = dau.GetAutoUpdatePath();

                // If any request throws here, nothing has been written to disk yet; the general
                // catch reports the error and signals failure.
                for (int i = 0; i < downloadList.Length; i++)
                {
                    WebRequest req = WebRequest.Create(autoUpdatePath + "/" + downloadList[i]);
                    WebResponse resp = req.GetResponse();

                    fileSizeList[i] = resp.ContentLength;
                    resp.Close();

                    SetLabelTitle(string.Format("{0}개의 파일의 크기 및 상태를 분석했습니다.", i + 1));
                    Thread.Sleep(50);
                }

                SetLabelTitle(string.Format("{0}개의 파일을 다운로드합니다.", downloadList.Length));
                
                long currSize = 0;
                string localPath = Application.StartupPath + "\\";
                
                // Second pass: the running total `currSize` carries across files, while the
                // per-file count restarts at zero for each file.
                for (int i = 0; i < downloadList.Length; i++)
                {
                    WebRequest req = WebRequest.Create(autoUpdatePath + "/" + downloadList[i]);
                    using (WebResponse resp = req.GetResponse())
                    using (Stream stream = resp.GetResponseStream())
                    // 각각의 파일을 다운받음
                    using (FileStream file = new FileStream(GetLocalFilePath(localPath, downloadList[i]), FileMode.Create))
                    {
                        byte[] buffer = new byte[1024];
                        long currSizeForThisFile = 0;
                    
                        while (true)
                        {
                            // `Read` returns 0 only at the end of the stream; the else branch then
                            // closes everything and leaves the loop for the next file.
                            int n = stream.Read(buffer, 0, buffer.Length);

                            if (n > 0)
                            {
                                file.Write(buffer, 0, n);

                                currSize += n;
                                currSizeForThisFile += n;
                            
                                // Example: file 2 of 3 shows as "(2/3)". The total is re-summed
                                // from `fileSizeList` on every chunk.
                                SetStatus(i + 1, downloadList.Length, currSize, currSizeForThisFile, GetAllFileSize(), fileSizeList[i], downloadList[i]);
                            }
                            else
                            {
                                file.Close();
                                stream.Close();
                                resp.Close();

                                Thread.Sleep(50);
                                break;
                            }
                        }
                    }
                }

                // 버전 파일 갱신작업
                SetVersionIniWrite();

                // Raised before `Close`. The subscriber's true path exits the process, so `Close`
                // may never run.
                OnSend(true);
                this.Close();
            }
            catch (ThreadAbortException)
            {
                // 사용자 취소 (btnCancel_Click)
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected path from `GetLocalFilePath` or a null version
                // table in `SetVersionIniWrite`, ends here. Files already downloaded stay on disk,
                // and the version file has not been updated.
                MessageBox.Show(ex.Message + "\n\n관리자에게 문의하여 주십시오.", "AutoSelfUpdate", MessageBoxButtons.OK, MessageBoxIcon.Error);
                OnSend(false);
                this.Close();
            }
        }

        /// <summary>
        /// Rejects names that resolve outside `baseDir`. Example: base "C:\App\" with "..\x.dll"
        /// resolves to "C:\x.dll", which fails the prefix test and throws `IOException`. The
        /// trailing separator stops "C:\AppOther\..." from matching "C:\App". The comparison
        /// ignores case, as Windows paths do.
        /// </summary>
        private static string GetLocalFilePath(string baseDir, string fileName)
        {
            string fullBase = Path.GetFullPath(baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;

            string fullPath = Path.GetFullPath(Path.Combine(fullBase, fileName));
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new IOException("다운로드 파일 경로가 올바르지 않습니다: " + fileName);

            return fullPath;
        }

        /// <summary>
        /// Throws if called before the first pass has allocated the array. Example: sizes 1000 and
        /// -1 sum to 999.
        /// </summary>
        private long GetAllFileSize()
        {
            long allFileSize = 0;

            if (fileSizeList == null)
                throw new Exception("파일들의 크기가 설정되지 않았습니다.");

            foreach (long fileSize in fileSizeList)
            {
                allFileSize += fileSize;
            }
            return allFileSize;
        }

        /// <summary>
        /// Fetches the version table again and writes only the entries that differ. The `!=` test
        /// mirrors the one in `AutoSelfUpdate.GetAutoUpdate`, so after a successful run the next
        /// scan finds nothing to download. A null table throws here and is handled by the caller's
        /// catch.
        /// </summary>
        private void SetVersionIniWrite()
        {
            DataSet dsVersion = dau.GetVersionAutoUpdateScaning();

            string s_Path = Application.StartupPath + "\\" + dau.GetOMS_VersionFile();
            IniProcess ini = new IniProcess();

            foreach (DataRow dr in dsVersion.Tables["dsVersionAutoUpdate"].Rows)
            {
                if (dr["Version"].ToString() != ini.IniReadValue("VersionAutoUpdate", dr["FileName"].ToString(), s_Path))
                {
                    ini.IniWriteValue("VersionAutoUpdate", dr["FileName"].ToString(), dr["Version"].ToString(), s_Path);
                }
            }
        }
    }
}
