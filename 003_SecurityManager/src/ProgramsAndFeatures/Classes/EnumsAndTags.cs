using System.Windows;
using System.Windows.Controls;

namespace ProgramsAndFeatures.Classes
{
    class EnumsAndTags
    {
        public enum Programs
        {
            DroidManager,
            DroidSyncManager,
            MessageCenter
        }
    }
}
