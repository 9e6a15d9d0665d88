/* Stand-in for the Windows shell (shell32.dll) under Mono: only the one function that
   Program.Main calls. The AppUserModelID has no meaning off Windows; it answers S_OK. */
int SetCurrentProcessExplicitAppUserModelID(const void *appId)
{
    (void)appId;
    return 0;
}
