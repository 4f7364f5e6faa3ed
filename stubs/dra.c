/* Stand-in for the agent's native dra.dll: prints what the assessor reports, one line each, on standard output. */
#include <stdio.h>

void SetErrorMessage(const char *errorMessage)
{
    printf("error: %s\n", errorMessage);
    fflush(stdout);
}

void SetDeviceRiskAssessmentAttribute(const char *name, const char *value)
{
    printf("%s=%s\n", name, value);
    fflush(stdout);
}
