/*
 * Shows a small progress form: SetCount sets the bar's maximum, and each Increment advances it by
 * one, stopping at that maximum.
 */
using System;
using System.Windows.Forms;

namespace VeldaTor
{
    public partial class LoadIndicator : Form
    {
        public LoadIndicator()
        {
            InitializeComponent();
        }

        public void SetCount(int count)
        {
            progressBar1.Maximum = count;
        }

        public void Increment()
        {
            int v = progressBar1.Value;
            v = Math.Min(v + 1, progressBar1.Maximum);
            progressBar1.Value = v;
        }
    }
}
