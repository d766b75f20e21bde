namespace Service_Manager.Core
{
    class Utils
    {
        public static string[] Arr_VideoExtenssions = {
                                                      "mp4",
                                                      "avi",
                                                      "mov",
                                                      "3gp",
                                                      "mpeg",
                                                      "wmv"};

        public static string[] Arr_MusicExtenssions = {
                                                      "mp3",
                                                      "wma"};
    }
}
