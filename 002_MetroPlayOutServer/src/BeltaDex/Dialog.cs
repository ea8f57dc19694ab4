/*
 * Wraps a COM about-dialog object created from a fixed class ID, copies its text properties into
 * it and shows it over an owner window. If construction fails, _aboutObj stays null, so Show
 * returns false and SetAddInfo does nothing. Set the properties before calling Show; Dispose or
 * the finalizer releases the COM object once.
 */
namespace BeltaDex
{
    using System;
    using System.Runtime.InteropServices;

    public class Dialog : IDisposable
    {
        private object _aboutObj;
        private static readonly Guid CLSID = new Guid("92B01CAD-E832-4516-AE94-EB0BD965EDB6");
        private bool disposed;

        public Dialog()
        {	
            try
            {
                // Any failure, such as an unregistered class, is swallowed here and leaves
                // _aboutObj null.
                _aboutObj = Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID));
            }
            catch
            {

            }
        }
        ~Dialog()
        {
            Dispose(false);
        }

        public string AboutDlgTitle { get; set; }

        public string ProgramName { get; set; }

        public string VersionNum { get; set; }

        public string ProgramDescr { get; set; }

        public string CopyrightStr { get; set; }
        public string CopyrightCompany { get; set; }

        public bool Show(IntPtr owner, bool showUserLicense)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // A null object or one lacking the dispatch interface makes Show return false
                // before any string is sent.
                IShowAboutDlgDispatch dispatch = _aboutObj as IShowAboutDlgDispatch;
                if (dispatch == null)
                {
                    return false;
                }
                // The string interface is optional. Each property goes to slots 0 to 5 in
                // declaration order, and only when non-empty, so an empty property leaves that
                // slot as the object already has it.
                IBeltaDexSetString str = _aboutObj as IBeltaDexSetString;
                if (str != null)
                {
                    if (!string.IsNullOrEmpty(AboutDlgTitle))
                    {
                        str.SetString(0, AboutDlgTitle);
                    }
                    if (!string.IsNullOrEmpty(ProgramName))
                    {
                        str.SetString(1, ProgramName);
                    }
                    if (!string.IsNullOrEmpty(VersionNum))
                    {
                        str.SetString(2, VersionNum);
                    }
                    if (!string.IsNullOrEmpty(ProgramDescr))
                    {
                        str.SetString(3, ProgramDescr);
                    }
                    if (!string.IsNullOrEmpty(CopyrightStr))
                    {
                        str.SetString(4, CopyrightStr);
                    }
                    if (!string.IsNullOrEmpty(CopyrightCompany))
                    {
                        str.SetString(5, CopyrightCompany);
                    }
                }
                // Instance handle of the module that defines this object's runtime type.
                ptr = Marshal.GetHINSTANCE(base.GetType().Module);
                // Mode is 3 when the user license is requested and 2 otherwise; the current UI
                // culture's LCID is passed along. Any exception here makes Show return false.
                dispatch.ShowAboutDlg2(this.GetTopLevelWindow(owner).ToInt64(), ptr.ToInt64(), 0x7f00, showUserLicense ? 3 : 2, System.Threading.Thread.CurrentThread.CurrentUICulture.LCID);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void SetAddInfo(string bstrAddInfo, string bstrButton, string bstrCaption)
        {
            IBeltaDexAddInfo info = _aboutObj as IBeltaDexAddInfo;
            if (info != null)
            {
                info.SetAddInfo(bstrAddInfo, bstrButton, bstrCaption);
            }
        }

        /// <summary>
        /// Returns the given handle unchanged.
        /// </summary>
        private IntPtr GetTopLevelWindow(IntPtr wnd)
        {
            return wnd;
        }
        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. The COM object is released on both the
        /// explicit and finalizer paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (_aboutObj != null)
                {
                    Marshal.ReleaseComObject(this._aboutObj);
                    _aboutObj = null;
                }
                this.disposed = true;
            }
        }

        #region IDisposable 成员

        public void Dispose()
        {
            Dispose(true);
            // Skips the finalizer, since the object is already released.
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }

}
