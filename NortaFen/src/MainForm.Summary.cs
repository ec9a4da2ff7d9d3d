using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace NortaFen {
    /// <summary>
    /// Главная форма: одна кнопка "Включить/Выключить" + лог + статус.
    /// </summary>
    sealed partial class MainForm : Form {

    }
}
