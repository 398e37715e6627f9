/* Stand-in for National Instruments' native niceiplib.dll, which tells whether the user has opted into the
   customer experience improvement programme (CEIP). The user's opt-in setting here is the environment
   variable NI_CEIP_ENABLED: "1" is on, anything else or nothing is off. */
#include <stdlib.h>
#include <string.h>

int IsUDCEnabled(void)
{
    const char *optIn = getenv("NI_CEIP_ENABLED");
    return optIn != NULL && strcmp(optIn, "1") == 0;
}
