/*
 * Holds the application-wide settings that the rest of the program reads. These are
 * page-navigation and fit gaps, a zoom range of 50 to 350 percent stepped by 10, two debug
 * switches that gate every logging and debug-window call in Global, and read-only paths to toolbar
 * image resources. Each image path is built from one private folder prefix. Fields are public
 * static and neither const nor readonly, so any code can change them at run time and later readers
 * see the new value.
 */
using System;

namespace ElvoMex
{
    /// <summary>
    /// ReaderView creates an instance of this class as its root DataContext, though every member is
    /// static and the class holds no instance state.
    /// </summary>
    public class Constants
    {
        public static int GO_PREV_NEXT_OVERLAPPED_HEIGHT_PERCENT = 5;
        public static int FIT_WIDTH_GAP = 30;
        public static int FIT_HEIGHT_GAP = 10;
        /// <summary>
        /// Zoom bounds in percent; with the default step of 10, the range 50 to 350 holds 31 levels
        /// ((350 - 50) / 10 + 1).
        /// </summary>
        public static int ZOOM_MAX_PERCENT = 350;
        public static int ZOOM_MIN_PERCENT = 50;
        public static int DEFAULT_ZOOM_PERCENT_INCREASE = 10;
        public static int DEFAULT_ZOOM_PERCENT_DECREASE = 10;

        /// <summary>
        /// Master debug switch. While it is false, Log, LogMI, LogST, showDebugWindow and
        /// showExceptionDetailsWindow return without doing anything, so exceptions caught in
        /// Global, MainActivity and ReaderView go unreported.
        /// </summary>
        public static bool debugable = false;
        /// <summary>
        /// Takes effect only together with debugable, and gates showDebugWindow alone.
        /// </summary>
        public static bool debugWindowEnable =  false;

        /// <summary>
        /// Folder prefix shared by every image property below; changing it moves all of them at
        /// once, since each getter concatenates again on every read.
        /// </summary>
        static String res_folder = "res_alrinia/";

        /// <summary>
        /// Each image property returns the prefix joined to a fixed file name, adding no separator
        /// beyond the slash already at the end of the prefix.
        /// </summary>
        public static String IMG_GO_TO_SHELF
        {
            get
            {
                return res_folder + "drc32_007.dat"; 
            }
        }
        public static String IMG_SINGLE_PAGE
        {
            get
            {
                return res_folder + "drc32_008.dat"; 
            }
        }
        public static String IMG_TWO_PAGE
        {
            get
            {
                return res_folder + "drc32_009.dat"; 
            }
        }
        public static String IMG_PREV_PAGE
        {
            get
            {
                return res_folder + "drc32_010.dat"; 
            }
        }
        public static String IMG_PREV
        {
            get
            {
                return res_folder + "drc32_011.dat"; 
            }
        }
        public static String IMG_NEXT
        {
            get
            {
                return res_folder + "drc32_012.dat"; 
            }
        }
        public static String IMG_NEXT_PAGE
        {
            get
            {
                return res_folder + "dbxadapter30.dll"; 
            }
        }
        public static String IMG_DAY_MODE
        {
            get
            {
                return res_folder + "dclie100.bpl"; 
            }
        }
        public static String IMG_NIGHT_MODE
        {
            get
            {
                return res_folder + "dclie100.jdbg"; 
            }
        }
        public static String IMG_SEPIA_MODE
        {
            get
            {
                return res_folder + "dclindy100.bpl"; 
            }
        }
        public static String IMG_FIT_WIDTH
        {
            get
            {
                return res_folder + "dbxasa30.dll"; 
            }
        }
        public static String IMG_FIT_HEIGHT
        {
            get
            {
                return res_folder + "dbxase30.dll"; 
            }
        }
        public static String IMG_FULL_SCREEN
        {
            get
            {
                return res_folder + "dbxdb230.dll"; 
            }
        }
        public static String IMG_SWITCH_TO_NORMAL_MODE
        {
            get
            {
                return res_folder + "drc32_013.dat"; 
            }
        }
        public static String IMG_ZOOM_IN
        {
            get
            {
                return res_folder + "dbxinf30.dll"; 
            }
        }
        public static String IMG_ZOOM_OUT
        {
            get
            {
                return res_folder + "dbxint30.dll"; 
            }
        }
        public static String IMG_CLOSE_FULLSCREEN
        {
            get
            {
                return res_folder + "dbxmss30.dll";   
            }
        }
        public static String IMG_FIT_HEIGHT_FULLSCREEN
        {
            get
            {
                return res_folder + "dbxmysA30.dll";   
            }
        }
        public static String IMG_FIT_WIDTH_FULLSCREEN
        {
            get
            {
                return res_folder + "dbxmys30.dll";   
            }
        }
        public static String IMG_GO_PREV_FULLSCREEN
        {
            get
            {
                return res_folder + "dbxora30.dll";   
            }
        }
        public static String IMG_GO_NEXT_FULLSCREEN
        {
            get
            {
                return res_folder + "dbxoraw30.dll";   
            }
        }
        
        /// <summary>
        /// Declared as float, unlike the int percentages above, so it can carry a fractional step.
        /// </summary>
        public static float GO_NEXT_PREV_PERCENT_CHANGE = 8;


        public static String url_secure_api = "https://store.example/private/api/released/index.php";

    }
}
