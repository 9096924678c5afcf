/* Stand-in for kernel32.dll's MoveFileEx under Mono (mapped by the engine's dll.config).
   Removing a file at the next restart is a Windows service: this removes nothing and answers false. */
int MoveFileEx(const char *existingFileName, const char *newFileName, int flags)
{
    (void)existingFileName;
    (void)newFileName;
    (void)flags;
    return 0;
}
