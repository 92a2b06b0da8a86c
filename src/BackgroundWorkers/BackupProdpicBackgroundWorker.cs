using System;
using System.ComponentModel;
using System.IO;
using Ionic.Zip;
using AutoSync.Entities;

namespace AutoSync.BackgroundWorkers
{
    /// <summary>
    /// Copies every loadable image from ProdPicFolder, resized to fit a 600x600 box, into a
    /// timestamped folder under Documents\AutoSync_BackupPics. It then zips that folder and deletes
    /// it.
    /// </summary>
    public class BackupProdpicBackgroundWorker : BackgroundWorker
    {
        // -------------------- Class -------------------- //
        private const int _WIDTH = 600; //resize width
        /// <summary>
        /// Width and height are equal, so the box is square and the longer side of each picture
        /// ends up at 600.
        /// </summary>
        private const int _HEIGHT = 600; // resize height

        // -------------------- Method -------------------- //
        public BackupProdpicBackgroundWorker()
            : base()
        {
            this.DoWork += new DoWorkEventHandler(BackupProdpicBackgroundWorker_DoWork);
        }

        private void BackupProdpicBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SyncLogger.Instance.Write("[BACKUP] Product Pictures Folder Backup Started");
            try
            {
                var bUpFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\AutoSync_BackupPics\\";
                var bUpBranchID = UserSettings.Instance.BranchId.ToString();
                var prodPicFolder = UserSettings.Instance.ProdPicFolder;
                // The timestamp is to the second. The trailing "/" is cut off to form the zip
                // name, e.g. "AutosyncBackup_ProdPic_12_<yyyyMMddHHmmss>/" becomes
                // "AutosyncBackup_ProdPic_12_<yyyyMMddHHmmss>.zip".
                var bUpFolderName = "AutosyncBackup_ProdPic_" + bUpBranchID + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "/";
                var bUpZipName = bUpFolderName.Substring(0, bUpFolderName.Length - 1) + ".zip";
                var bUpFolder = bUpFolderPath + bUpFolderName;
                var bUpZip = bUpFolderPath + bUpZipName;
                var filename = "";
                var targetpath = "";
                //check prod pic folder exist or not
                if (!System.IO.Directory.Exists(prodPicFolder))
                {
                    SyncLogger.Instance.Write("[BACKUP] Prod Pic Folder Doesn't Exist");
                    // Caught by the outer catch below, which logs it. No folder or zip is created
                    // in that case.
                    throw new Exception("Product Pictures folder doesn't exist");
                }

                //create prod pic folder in backup path if not exist
                if (!System.IO.Directory.Exists(bUpFolder))
                {
                    Directory.CreateDirectory(bUpFolder);
                }

                foreach (string imgTempPath in System.IO.Directory.GetFiles(prodPicFolder))
                {
                    filename = System.IO.Path.GetFileName(imgTempPath);
                    targetpath = System.IO.Path.Combine(bUpFolder, filename);

                    //check file is image
                    System.Drawing.Image pic;
                    try
                    {
                        // Files GDI+ cannot load throw here and are skipped by the catch, so
                        // only images reach the backup folder.
                        pic = System.Drawing.Image.FromFile(imgTempPath);
                    }
                    catch
                    {
                        continue;
                    }
                    // A picture that fails to save fails the backup. The copy keeps the source's
                    // format, and both images are released so the source is no longer locked.
                    using (pic)
                    using (System.Drawing.Bitmap resized = ResizeImage(pic))
                    {
                        resized.Save(targetpath, pic.RawFormat);
                    }
                }
                //zip
                ZipFolder(bUpFolder, bUpZip);
                // Every other .zip in the backup root is removed once the new one is written, so
                // the root holds at most the latest backup. Subfolders are not touched, since only
                // *.zip files are listed.
                DeleteFromPath(bUpFolderPath, bUpZip);

                //delete backup folder after zip
                try
                {
                    Directory.Delete(bUpFolder, true);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                SyncLogger.Instance.Write("[BACKUP] Backup Product Pictures Not Successful " + ex.ToString());
            }
        }

        private void DeleteFromPath(string bUpFolderPath, string keepFile)
        {
            string[] files = System.IO.Directory.GetFiles(bUpFolderPath, "*.zip");

            foreach (var file in files)
            {
                if (Path.GetFileName(file) != Path.GetFileName(keepFile))
                {
                    File.Delete(file);
                }
            }
        }

        private static void ZipFolder(string fullSourceFolderPath, string fullDestinationFilePath)
        {
            // Zip64 is always used, so the archive is not bound by the size and entry limits of
            // the plain zip format. A reader must support Zip64 to open it.
            using (ZipFile zipFile = new ZipFile() { UseZip64WhenSaving = Zip64Option.Always })
            {
                // Add all the files of the directory to the archive.
                zipFile.AddDirectory(fullSourceFolderPath, "");

                // Save the archive.
                zipFile.Save(fullDestinationFilePath);
            }
        }

        /// <summary>
        /// Returns true only when the file opens as an image and a Graphics can be made from it.
        /// Any exception gives false.
        /// </summary>
        public bool CheckFile(string file)
        {
            try
            {
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(file))
                using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(img))
                {
                    System.Drawing.Imaging.ImageFormat imgFormat = img.RawFormat;
                    return true;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Scales the longer side to 600 and the other side in proportion, truncated. Smaller
        /// pictures are scaled up. For example, 1200x800 gives 600x400, 800x1200 gives 400x600,
        /// 1000x333 gives 600x199, and a square gives 600x600.
        /// </summary>
        public System.Drawing.Bitmap ResizeImage(System.Drawing.Image img)
        {
            int newWidth = _WIDTH;
            int newHeight = _HEIGHT;

            float fWidth = img.Size.Width; //orig width
            float fHeight = img.Size.Height; //orig height

            if (fHeight > fWidth) //protrait
            {
                newHeight = _HEIGHT; //base
                newWidth = (int)((fWidth / fHeight) * _HEIGHT);
            }
            else if (fWidth > fHeight) //landscape
            {
                newWidth = _WIDTH; //base
                newHeight = (int)((fHeight / fWidth) * _WIDTH);
            }

            System.Drawing.Rectangle newMeasurement = new System.Drawing.Rectangle(0, 0, newWidth, newHeight);
            System.Drawing.Bitmap newImage = new System.Drawing.Bitmap(newWidth, newHeight);
            // Keeps the source DPI so the resized file reports the same resolution.
            newImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

            using (var graphIcon = System.Drawing.Graphics.FromImage(newImage))
            {
                // SourceCopy writes pixels straight over the blank bitmap instead of blending with
                // it.
                graphIcon.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphIcon.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphIcon.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphIcon.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphIcon.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // TileFlipXY mirrors edge pixels during high-quality resampling, so the border
                    // does not fade in from outside the source.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphIcon.DrawImage(img, newMeasurement, 0, 0, img.Width, img.Height, System.Drawing.GraphicsUnit.Pixel, wrapMode);
                }

            }
            return newImage;
        }
    }
}
