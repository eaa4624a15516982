/* Stand-in for kernel32's GetVersionEx, which Mono does not have. It is not Windows: it fills only
   what src/Program.cs reads, the service pack (CSDVersion), from the environment variable
   CSDVERSION; unset or empty means no service pack. Built with cc -shared -fPIC and loaded into
   Mono with LD_PRELOAD, as the README's commands do. */
#include <stdlib.h>
#include <string.h>

typedef struct
{
  int OSVersionInfoSize;
  int MajorVersion;
  int MinorVersion;
  int BuildNumber;
  int PlatformId;
  char CSDVersion[128];
} OSVERSIONINFO;

int GetVersionEx(OSVERSIONINFO *o)
{
  const char *servicePack = getenv("CSDVERSION");

  memset(o->CSDVersion, 0, sizeof o->CSDVersion);
  if (NULL != servicePack)
  {
    strncpy(o->CSDVersion, servicePack, sizeof o->CSDVersion - 1);
  }

  return 1;
}
