/*
 * The captcha prompt: the publisher's image and question, a box for the code, 确定 to answer
 * and 换一张 for a new image. It closes when the publisher accepts the answer.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using HouseClient;

namespace Ixtalor
{
    public class CaptchaForm : Form
    {
        public CaptchaForm(InputImageCodeArgs args)
        {
            Text = args.Title;
            Width = 300;
            Height = 190;
            var picture = new PictureBox { Image = args.Image, Left = 10, Top = 10, Width = 260, Height = 50, SizeMode = PictureBoxSizeMode.Zoom };
            var prompt = new Label { Text = args.Title, Left = 10, Top = 68, Width = 260 };
            var code = new TextBox { Left = 10, Top = 92, Width = 100 };
            var ok = new Button { Text = "确定", Left = 120, Top = 90, Width = 70 };
            var another = new Button { Text = "换一张", Left = 195, Top = 90, Width = 75 };
            // The button stays disabled while an answer is pending, so only one answer goes out at
            // a time. It is enabled again only if the answer is rejected.
            ok.Click += (s, e) =>
            {
                ok.Enabled = false;
                // The text is read on the window's thread before queuing, because the pool thread
                // must not touch the control.
                string answer = code.Text;
                // The publisher checks the answer off the window's thread. Its reply is marshalled
                // back with BeginInvoke before any control is changed.
                ThreadPool.QueueUserWorkItem(_ => args.Poster.InputImageCodeCallback(answer, (accepted, message) => BeginInvoke(new Action(() =>
                {
                    if (accepted)
                    {
                        Close();
                        return;
                    }
                    // The rejection message takes the place of the question.
                    prompt.Text = message;
                    ok.Enabled = true;
                }))));
            };
            // A new image is fetched the same way. A publisher that does not override
            // ReGetImageCode gives null, which empties the picture.
            another.Click += (s, e) => ThreadPool.QueueUserWorkItem(_ => args.Poster.ReGetImageCode(image => BeginInvoke(new Action(() => picture.Image = image))));
            AcceptButton = ok;
            Controls.AddRange(new Control[] { picture, prompt, code, ok, another });
        }
    }
}
