namespace HydroStudio;

/// <summary>The captured state of the async pieces in MainWindow.23.cs: Gate 14's machine `wn` with its
/// collector `ur`, and the rest of `wr`, whose body stands as RunAllSelfTestsAsync.</summary>
public partial class MainWindow : System.Windows.Window
{
    /// <summary>GATE 14: quantitative colour scale and member slots, on the desktop card and in the English
    /// HTML export of the braced-cut envelope.</summary>
    private System.Threading.Tasks.Task RunGate14QuantScaleAsync(string outDir, System.Action<string, bool, string> check,
        System.Text.Json.JsonDocument bcEnv, System.Text.Json.Nodes.JsonNode appNode)
    {
        var machine = new wn
        {
            gcd = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create(),
            gce = this,
            outDir = outDir,
            check = check,
            bcEnv = bcEnv,
            appNode = appNode,
            gcc = -1
        };
        machine.gcd.Start(ref machine);
        return machine.gcd.Task;
    }

    private partial struct wn
    {
        public int gcc;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder gcd;
        public MainWindow gce;
        public string outDir;
        public System.Action<string, bool, string> check;
        public System.Text.Json.JsonDocument bcEnv;
        public System.Text.Json.Nodes.JsonNode appNode;
        private MainWindow.ur? gcf;
        private System.Text.Json.JsonElement gcg;
        private double gch;
        private double gci;
        private double gcj;
        private System.Runtime.CompilerServices.TaskAwaiter gck;
    }

    /// <summary>Gate 14's collector: each part adds its detail, and one failed part fails the gate.</summary>
    private sealed class ur
    {
        public System.Collections.Generic.List<string> parts = new();
        public bool ok;
        public System.Text.Json.JsonElement withVal;
        public System.Text.Json.JsonElement noVal;

        internal void ftm(bool pass, string detail)
        {
            ok &= pass;
            parts.Add((pass ? "" : "✗ ") + detail);
        }

        // The exporter keys member slots by the mesh named after the member's scene node.
        internal bool ftn(TacticalBinarySceneCodec.TacticalMeshEntry m) => m.Name == withVal.GetProperty("node_name").GetString();

        internal bool fto(TacticalBinarySceneCodec.TacticalMeshEntry m) => m.Name == noVal.GetProperty("node_name").GetString();
    }

    /// <summary>The captured locals of RunAllSelfTestsAsync's wiringAssert (MainWindow.43.xaml.cs).</summary>
    private sealed class jp
    {
        public System.Collections.Generic.List<string> wiringLogs = new();
        public int wiringPassed;
        public int wiringFailed;
    }

    private partial struct wr
    {
        private System.Runtime.CompilerServices.TaskAwaiter<bool> gef;

        // The body of this machine stands as RunAllSelfTestsAsync (MainWindow.43.xaml.cs): it awaits that
        // method and hands its result on.
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            bool result;
            try
            {
                System.Runtime.CompilerServices.TaskAwaiter<bool> awaiter;
                if (this.gdl != 0)
                {
                    awaiter = this.gdn.RunAllSelfTestsAsync(this.outDir).GetAwaiter();
                    if (!awaiter.IsCompleted)
                    {
                        this.gdl = 0;
                        this.gef = awaiter;
                        this.gdm.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                        return;
                    }
                }
                else
                {
                    awaiter = this.gef;
                    this.gef = default;
                    this.gdl = -1;
                }
                result = awaiter.GetResult();
            }
            catch (System.Exception ex)
            {
                this.gdl = -2;
                this.gdm.SetException(ex);
                return;
            }
            this.gdl = -2;
            this.gdm.SetResult(result);
        }

        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            this.gdm.SetStateMachine(stateMachine);
        }
    }
}
