/* Femtet の ParametricIF.dll のスタンドインです。ParametricIFClient が呼び出す関数だけを持ち、
   現在の Femtet（Femtet.exe スタンドインのプロセス ID）、開いているプロジェクトと最後にインポートした
   モデルを、このライブラリの中に保持します。解析やウィンドウ、描画は行いません。 */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <fcntl.h>
#include <unistd.h>

static unsigned current;
static char project_file[PATH_MAX], project_dir[PATH_MAX], last_xt[PATH_MAX], last_error[PATH_MAX + 64];

static int fail(const char *message, const char *path)
{
    snprintf(last_error, sizeof last_error, "%s%s", message, path);
    return 0;
}

/* 実行中の Femtet.exe スタンドインのプロセスか */
static int is_femtet(unsigned pid)
{
    char path[64], comm[32] = "";
    char state = 'Z';
    FILE *f;

    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    if (pid == 0 || (f = fopen(path, "r")) == NULL)
        return 0;
    if (fscanf(f, "%*d (%31[^)]) %c", comm, &state) != 2)
        state = 'Z';
    fclose(f);
    return strcmp(comm, "Femtet.exe") == 0 && state != 'Z';
}

unsigned FindFreeFemtet(void)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    unsigned pid = 0;

    while (proc != NULL && pid == 0 && (entry = readdir(proc)) != NULL)
    {
        pid = isdigit((unsigned char)entry->d_name[0]) ? (unsigned)atoi(entry->d_name) : 0;
        if (!is_femtet(pid))
            pid = 0;
    }
    if (proc != NULL)
        closedir(proc);
    return pid;
}

int SetCurrentFemtet(unsigned pid)
{
    if (!is_femtet(pid))
        return fail("Femtetが見つかりません", "");
    current = pid;
    return 1;
}

void *GetCurrentHWnd(void)
{
    return is_femtet(current) ? (void *)(size_t)current : NULL;
}

int SetFemtetFree(unsigned pid)
{
    if (pid == current)
        current = 0;
    return 1;
}

const char *GetProjectFilePath(void) { return project_file; }

const char *GetProjectPath(void) { return project_dir; }

const char *GetLastErrorMsg(void) { return last_error; }

const char *Internal_GetLastXTPath(void) { return last_xt; }

/* プロジェクトが開かれているか */
static int project_open(void)
{
    return project_file[0] != '\0' ? 1 : fail("プロジェクトが開かれていません", "");
}

/* プロジェクトファイルを開き、その中に記録されたモデルのパスを復元する */
int LoadProject(const char *path)
{
    FILE *f = fopen(path, "r");
    char *slash;

    if (f == NULL)
        return fail("プロジェクトファイルが開けません: ", path);
    if (fgets(last_xt, sizeof last_xt, f) == NULL)
        last_xt[0] = '\0';
    last_xt[strcspn(last_xt, "\n")] = '\0';
    fclose(f);
    snprintf(project_file, sizeof project_file, "%s", path);
    snprintf(project_dir, sizeof project_dir, "%s", path);
    slash = strrchr(project_dir, '/');
    *(slash != NULL ? slash : project_dir) = '\0';
    return 1;
}

int OpenNewProject(void)
{
    const char *tmp = getenv("TMPDIR");
    char dir[PATH_MAX], path[PATH_MAX];
    int n, fd = -1;

    snprintf(dir, sizeof dir, "%s/Femtet", tmp != NULL && *tmp != '\0' ? tmp : "/tmp");
    mkdir(dir, 0777);
    for (n = 1; fd < 0 && n < 100000; n++)
    {
        snprintf(path, sizeof path, "%s/NewProject%d.femprj", dir, n);
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0666);
    }
    if (fd < 0)
        return fail("新規プロジェクトを作成できません: ", dir);
    close(fd);
    return LoadProject(path);
}

int Internal_InitDefaultAnalysisSettings(void) { return project_open(); }

int Internal_CreateNewModel(int isAdd) { return project_open(); }

/* モデルファイルをインポートし、そのパスをプロジェクトに記録する */
int Internal_ImportSolidWorksBody(const char *path)
{
    FILE *f;

    if (!project_open())
        return 0;
    if ((f = fopen(path, "rb")) == NULL)
        return fail("モデルファイルが読み込めません: ", path);
    fclose(f);
    if ((f = fopen(project_file, "w")) == NULL)
        return fail("プロジェクトファイルに書き込めません: ", project_file);
    fprintf(f, "%s\n", path);
    fclose(f);
    snprintf(last_xt, sizeof last_xt, "%s", path);
    return 1;
}

int ActivateGaudiWindow(void) { return 1; }

int RedrawCurrentWindow(void) { return 1; }
