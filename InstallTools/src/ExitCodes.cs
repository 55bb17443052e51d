/*
 * Process exit codes used across the installer. EXIT_TRUE and EXIT_OK share 0, so a positive check
 * and plain success look the same to the caller.
 */
namespace InstallTools
{
    class ExitCodes
    {
        public static readonly int EXIT_TRUE = 0x00;
        public static readonly int EXIT_OK = 0x00;
        public static readonly int EXIT_ERROR_OnRegister = 0x01;
        public static readonly int EXIT_ERROR = 0x05;
        public static readonly int EXIT_ERROR_OnUnRegister = 0x02;
        public static readonly int EXIT_COMMAND_LINE_PARSING_ERROR = 0x03;
        public static readonly int EXIT_FALSE = 0x04;
    }
}
