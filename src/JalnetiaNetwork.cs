using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WinFormsApplication = System.Windows.Forms.Application;
using System.Windows.Media.Effects;

namespace Jalnetia.Network.LegendPlatform
{
}
