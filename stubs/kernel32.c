/* Stand-in for Windows' kernel32.dll: only GetPrivateProfileString, which PdpHotfolderIni.readIniValue calls through DllImport("kernel32"); built into libkernel32.so when not on Windows */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *Trim(char *text)
{
	char *end;
	while (isspace((unsigned char)*text))
		text++;
	end = text + strlen(text);
	while (end > text && isspace((unsigned char)end[-1]))
		*--end = '\0';
	return text;
}

// Copies the value of key in [section] of the INI file, or the default, into the buffer; returns its length
int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
	char *buffer, int size, const char *fileName)
{
	char line[1024];
	const char *value = defaultValue != NULL ? defaultValue : "";
	int inSection = 0;
	int length;
	FILE *file = fopen(fileName, "r");

	while (file != NULL && fgets(line, sizeof line, file) != NULL)
	{
		char *text = Trim(line);
		char *separator;
		if (*text == ';')
			continue;
		if (*text == '[' && (separator = strchr(text, ']')) != NULL)
		{
			*separator = '\0';
			inSection = strcasecmp(Trim(text + 1), section) == 0;
		}
		else if (inSection && (separator = strchr(text, '=')) != NULL)
		{
			*separator = '\0';
			if (strcasecmp(Trim(text), key) == 0)
			{
				value = Trim(separator + 1);
				break;
			}
		}
	}
	if (size <= 0)
		length = 0;
	else
	{
		length = (int)strlen(value);
		if (length > size - 1)
			length = size - 1;
		memcpy(buffer, value, length);
		buffer[length] = '\0';
	}
	if (file != NULL)
		fclose(file);
	return length;
}
