/*
 * Runs an action while a Windows Forms timer polls every 100 ms for Mono's MessageBoxForm windows,
 * records each box's text from a private field, and closes it with the given answer. The timer
 * ticks inside the modal loop that a shown message box runs, so boxes opened on the calling thread
 * are handled before Show returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Xunit;

// メッセージボックスを読んで答えるため、テストは一つずつ実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScFemtetAddIn.Tests
{
    /// <summary>
    /// 処理中に表示されたメッセージボックスを読み取り、指定の答えで閉じる（Mono の Windows Forms 用）
    /// </summary>
    static class MessageBoxes
    {
        public static List<string> Answer(Action action, DialogResult answer = DialogResult.OK)
        {
            var texts = new List<string>();
            // Disposing the timer after the action stops polling, so no box that appears later is
            // recorded.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a snapshot, because closing a box changes OpenForms during
                    // enumeration.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // This depends on Mono's field name; if it is missing, GetField returns
                        // null and the tick throws.
                        texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        // Setting DialogResult on a modal form closes it, and Show returns this
                        // answer.
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
            // The texts are in the order the boxes were found, and the list is empty if none
            // appeared.
            return texts;
        }
    }
}
