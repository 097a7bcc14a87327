using System.Security.Cryptography;
using System.Windows.Forms;

namespace TeltaRio
{
    static partial class Program
    {
    }
}
