/* Stand-in for user32.dll (a Windows system library): the window calls the launcher makes without
 * a guard. Mono's own window system does the real work; these only answer. */
int SystemParametersInfo(unsigned action, unsigned parameter, int *value, unsigned flags)
{
    /* SPI_GETCLIENTAREAANIMATION: animations are off. */
    *value = 0;
    return 1;
}

int ReleaseCapture(void) { return 1; }

void *SendMessage(void *window, int message, void *parameter, void *data) { return 0; }
