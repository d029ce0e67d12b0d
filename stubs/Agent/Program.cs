// Stand-in for the agent that CoreUpdater restarts (Agent.dll), which is another program and
// not part of this project. When started it appends one line to agent.log in its own folder
// and exits, so that a run can show that the restart happened.
using System;
using System.IO;

namespace Agent
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "agent.log"),
                "Agent started " + DateTime.Now.ToString("o") + Environment.NewLine);
        }
    }
}
