/*
 * Keeps the low twelve bits of a Unix mode, which are the permission bits plus setuid, setgid and
 * sticky, and renders them as an octal string.
 */
namespace ObraNor.IO.FileSystemUtilities
{
    using System;

    public class UnixFilePermissions
    {
        private const int _permissionBits = 0xFFF;

        private readonly int _mode;

        public UnixFilePermissions()
        {
        }

        public UnixFilePermissions(int mode)
        {
            // The mask drops the file-type bits. For example, 0x81ED (octal 100755) keeps octal
            // 755, so GetPermissionsString gives "755", and octal 4755 gives "4755". The
            // parameterless constructor leaves the mode at 0, which gives "000".
            // ArePermissionsUnknown is separate and never set here.
            _mode = mode & _permissionBits;
        }

        public bool ArePermissionsUnknown { get; set; }

        public string GetPermissionsString()
        {
            return Convert.ToString(_mode, 8).PadLeft(3, '0');
        }

        public int GetPermissionsInt()
        {
            return _mode;
        }
    }
}
