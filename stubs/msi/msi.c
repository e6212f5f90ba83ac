/* Stand-in for msi.dll, the Windows Installer library, of which the plug-in calls
 * MsiGetProductInfo; there is no Windows Installer here. It stands in for the record of installed
 * products: the text file named by the environment variable MSI_PRODUCTS, one
 * "ProductCode VersionString" a line. Built as libmsi.so, which the plug-in's DllImport("msi")
 * finds beside it; under Mono the strings arrive as UTF-8. Result codes are the plug-in's MsiError. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

unsigned int MsiGetProductInfo(const char *product, const char *property, char *value, unsigned int *valueSize)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char code[256], version[256];
    unsigned int result = ERROR_UNKNOWN_PRODUCT;

    if (file == NULL)
        return ERROR_UNKNOWN_PRODUCT;
    while (fscanf(file, "%255s %255s", code, version) == 2)
    {
        if (strcmp(code, product) != 0)
            continue;
        if (strcmp(property, "VersionString") != 0)
            result = ERROR_UNKNOWN_PROPERTY;
        else if (strlen(version) >= *valueSize)
        {
            *valueSize = (unsigned int)strlen(version);
            result = ERROR_MORE_DATA;
        }
        else
        {
            strcpy(value, version);
            *valueSize = (unsigned int)strlen(version);
            result = ERROR_SUCCESS;
        }
        break;
    }
    fclose(file);
    return result;
}
