/* Femtet.exe のスタンドインです。Femtet のプロセスの役として、終了させられるまで待ち続けます。 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
