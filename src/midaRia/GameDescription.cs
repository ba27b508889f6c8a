/*
 * Holds a title image and five text properties describing one game, with no logic of its own.
 */
using System.Windows.Media;

namespace midaRia
{
    public class GameDescription
    {
        public ImageSource titleImage { get; set; }
        public string gameName { get; set; }
        public string gameJengre { get; set; }
        public string developer { get; set; }
        public string devStatus { get; set; }
        public string platform { get; set; }

    }

}
