/*
 * Holds the header values for a report: company, report and evaluation titles, the evaluation and
 * reference periods, a warnings flag and an image. The image is kept as raw bytes in ImageData. On
 * the first read of ImageDataForRPT it is converted into report bytes sized by ImageBoxRPTWidth
 * and ImageBoxRPTHeight, so both sizes must be set before that first read.
 */
using System;

namespace BusinessPA.DAL
{
	public class DefaultRPHeaderData
	{
		public string Company { get; set; }
		public string ReportTitle { get; set; }
		public string EvalTitle { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public DateTime RefStartDate { get; set; }
		public DateTime RefEndDate { get; set; }

		public bool HasWarnings { get; set; }

        private int imageBoxRPTWidth;
        public int ImageBoxRPTWidth
        {
            get
            {
                return imageBoxRPTWidth;
            }
            set
            {
                imageBoxRPTWidth = value;
            }
        }

        private int imageBoxRPTHeight;
        public int ImageBoxRPTHeight
        {
            get
            {
                return imageBoxRPTHeight;
            }
            set
            {
                imageBoxRPTHeight = value;
            }
        }

        public byte[] ImageData { get; set; }

        /// <summary>
        /// Cache for the converted image. It is only filled while null, so once it holds a result,
        /// later changes to ImageData or to the box sizes do not affect it.
        /// </summary>
        private byte[] imageDataForRPT;
        public byte[] ImageDataForRPT
        {
            get
            {
                if (imageDataForRPT == null)
                {
                    // The intermediate Image is disposed as soon as the conversion ends; only the
                    // returned byte array is kept.
                    using (System.Drawing.Image image = MineRex.ImageUtilities.ByteArrayToImage(ImageData))
                    {
                        imageDataForRPT = MineRex.ImageUtilities.ReportImageBytes(image,ImageBoxRPTWidth, ImageBoxRPTHeight);
                    }
                }
                return imageDataForRPT;
            }
        }

	}
}
