/* Stand-in for IsOS of Shlwapi.dll, which this host lacks. IsOS tells whether the running Windows is of the
   kind asked for (a server edition, an NT version, ...); no Windows runs here, so every kind asked for is
   answered FALSE.
   Built by shlwapi.csproj into libshlwapi.so; an assembly maps "Shlwapi.dll" to it in its .dll.config. */
int IsOS(unsigned long dwOS)
{
    (void)dwOS;
    return 0;
}
