using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using BradeNia.AgentSetup;
using Tomlyn;
using Tomlyn.Model;
namespace BradeNia.AgentSetup;
/// <summary>
/// Windows Forms requires the single-threaded apartment on the UI thread.
/// </summary>
static class Program { [STAThread] static void Main(){ApplicationConfiguration.Initialize();Application.Run(new SetupForm());}}
