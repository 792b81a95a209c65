/*
 * The page's answer to getUserInfos: whether it succeeded, the user's extension and the 3CX
 * version.
 */
namespace cti_win.Sources.Datas
{
    /// <summary>
    /// The page's reply to getUserInfos.
    /// </summary>
    public class UserInfosEvent
    {
        public UserInfosObject? Object { get; set; }

        public bool is3CXV20()
        {
            // Takes the text before the first dot, so "20.0.5" gives true and "18.0" false. A null
            // Object, UserData or Version3CX makes the whole chain null, which is not "20", so the
            // result is false.
            return Object?.UserData?.Version3CX?.Split('.')[0].Trim() == "20";
        }
    }

    public class UserInfosObject
    {
        public bool Success { get; set; }
        public UserData UserData { get; set; } = new UserData();
    }

    public class UserData
    {
        public string Extension { get; set; } = "";
        public bool PhysicalPhone { get; set; }
        public string? Version3CX { get; set; }
    }
}
