/*
 * Holds shared lists of video and music file extensions written without the leading dot, so a
 * caller that compares them with a file name must add or strip that dot itself.
 */
namespace Service_Manager.Core
{
    class Utils
    {
        public static string[] Arr_VideoExtensions = {
                                                      "mp4",
                                                      "avi",
                                                      "mov",
                                                      "3gp",
                                                      "mpeg",
                                                      "wmv"};

        public static string[] Arr_MusicExtensions = {
                                                      "mp3",
                                                      "wma"};
    }
}
