/*
 * A TextWriter that appends each written character to a TextBox. The base TextWriter routes string
 * and array writes through Write(char), so everything arrives one character at a time.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Controls;


namespace midaRia
{
    public class TextBoxStreamWriter : TextWriter
    {
        TextBox _output = null;
        Mutex bufferAccess = new Mutex();

        public TextBoxStreamWriter(TextBox output)
        {
            _output = output;
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        /// <summary>
        /// Changes TextBox.Text, so per WPF thread affinity it must run on the thread that owns the
        /// box.
        /// </summary>
        public override void Write(char value)
        {
            base.Write(value);
            _output.Text += value;
        }
    }
}
