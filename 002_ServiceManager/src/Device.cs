/*
 * A plain data record for one registered device, exposing read-write properties over backing
 * fields with no validation. The registration date is free-form text, so nothing here parses it or
 * enforces a format.
 */
namespace Service_Manager
{
    public class Device
    {
        #region Properties
        private string _serialnumber;
        private bool _isAllowed;
        private bool _isAdmin;
        private string _dateRegistered;

        public string SerialNumber
        {
            get { return _serialnumber; }
            set { _serialnumber = value; }
        }
        public bool IsAllowed
        {
            get { return _isAllowed; }
            set { _isAllowed = value; }
        }
        public bool IsAdmin
        {
            get { return _isAdmin; }
            set { _isAdmin = value; }
        }
        public string DateRegistered
        {
            get { return _dateRegistered; }
            set { _dateRegistered = value; }
        }
        #endregion
    }
}
