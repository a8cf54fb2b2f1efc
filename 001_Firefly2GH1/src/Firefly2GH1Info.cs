/*
 * Describes the plugin assembly to Grasshopper: display name, description, author fields, a fixed
 * Id and an icon.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Firefly2.GH1
{
    public class Firefly2GH1Info : GH_AssemblyInfo
    {
        public override string Name => "Firefly 2";
        public override string Description => "A set of components bridging the gap between the Arduino microcontroller (and other input/output devices) and Grasshopper.";
        public override string AuthorName => "Sam Carter";
        public override string AuthorContact => "sam.carter@plugin-author.example";
        /// <summary>
        /// Tries the "Firefly2Logo24" resource first, then "Firefly2Logo"; the icon is null when
        /// neither is embedded.
        /// </summary>
        public override Bitmap Icon => ComponentIcons.Load("Firefly2Logo24") ?? ComponentIcons.Load("Firefly2Logo");
        public override Guid Id => new Guid("b31539a5-21c4-42e1-9e34-3883eadafd17");
    }
}
