/* Windows API (user32) のスタンドインです。FemtetOperation が呼び出すウィンドウ操作だけを持ちます。
   ウィンドウマネージャーの役なので、どれも成功し、ウィンドウは最小化されていないものとします。 */

int SetForegroundWindow(void *hWnd) { return 1; }

int ShowWindowAsync(void *hWnd, int nCmdShow) { return 1; }

int IsIconic(void *hWnd) { return 0; }
