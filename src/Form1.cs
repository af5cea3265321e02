/*
 * A single window drives one CDimage: opening a BIN file builds it and fills the title, the
 * first-sector times and the file list, and the other buttons act on that image and on the list's
 * selected index. The cd field stays null until a BIN file is opened, so each handler that needs
 * it returns early before then.
 */
using System;
using System.Windows.Forms;

namespace CD_nanika
{
    public partial class Form1 : Form
    {
        CDimage cd=null;

        public Form1()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "BINファイル(*.bin)|*.bin|すべてのファイル(*.*)|*.*";
            if(ofd.ShowDialog()==DialogResult.OK){
                cd=new CDimage(ofd.FileName);
                label1.Text=cd.returntitle();
                label3.Text=string.Join("\n",cd.returnFirstSector());
                // Details belong to a selected file, and the new list starts with no selection.
                label2.Text="";
                listBox1.Items.Clear();
                listBox1.Items.AddRange(cd.returnfiles());
            }
        }

        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(cd==null || listBox1.SelectedIndex<0){return;}
            label2.Text=string.Join("\n",cd.returnfileinfo(listBox1.SelectedIndex));
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if(cd==null){return;}
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "CUEファイル(*.cue)|*.cue";
            if(ofd.ShowDialog()==DialogResult.OK){
                cd.opencue(ofd.FileName);
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            if(cd==null || listBox1.SelectedIndex<0){return;}
            OpenFileDialog ofd = new OpenFileDialog();
            if(ofd.ShowDialog()==DialogResult.OK){
                cd.overwritefile(listBox1.SelectedIndex,ofd.FileName);
                // Reuses the selection handler to show the file's details as they stand after the
                // overwrite.
                listBox1_SelectedIndexChanged(sender,e);
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            if(cd==null || listBox1.SelectedIndex<0){return;}
            cd.deletefile(listBox1.SelectedIndex);
            // The list is rebuilt from the image, so the deleted file's details are cleared rather
            // than left against an index that now means another file.
            label2.Text="";
            listBox1.Items.Clear();
            listBox1.Items.AddRange(cd.returnfiles());
        }
    }
}
