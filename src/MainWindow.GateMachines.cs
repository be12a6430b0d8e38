namespace HydroStudio;

/// <summary>The captured state of the async pieces in MainWindow.Gate14QuantScale.cs: Gate 14's machine `Gate14QuantScaleMachine` with its
/// collector `Gate14Collector`, and the rest of `RunAllSelfTestsMachine`, whose body stands as RunAllSelfTestsAsync.</summary>
public partial class MainWindow : System.Windows.Window
{
    /// <summary>GATE 14: quantitative colour scale and member slots, on the desktop card and in the English
    /// HTML export of the braced-cut envelope.</summary>
    private System.Threading.Tasks.Task RunGate14QuantScaleAsync(string outDir, System.Action<string, bool, string> check,
        System.Text.Json.JsonDocument bcEnv, System.Text.Json.Nodes.JsonNode appNode)
    {
        var machine = new Gate14QuantScaleMachine
        {
            builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create(),
            owner = this,
            outDir = outDir,
            check = check,
            bcEnv = bcEnv,
            appNode = appNode,
            machineState = -1
        };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }

    private partial struct Gate14QuantScaleMachine
    {
        public int machineState;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
        public MainWindow owner;
        public string outDir;
        public System.Action<string, bool, string> check;
        public System.Text.Json.JsonDocument bcEnv;
        public System.Text.Json.Nodes.JsonNode appNode;
        private MainWindow.Gate14Collector? collector;
        private System.Text.Json.JsonElement scene;
        private double nuKn;
        private double nAllKn;
        private double dcRatio;
        private System.Runtime.CompilerServices.TaskAwaiter idleAwaiter;
    }

    /// <summary>Gate 14's collector: each part adds its detail, and one failed part fails the gate.</summary>
    private sealed class Gate14Collector
    {
        public System.Collections.Generic.List<string> parts = new();
        public bool ok;
        public System.Text.Json.JsonElement withVal;
        public System.Text.Json.JsonElement noVal;

        internal void AddPart(bool pass, string detail)
        {
            ok &= pass;
            parts.Add((pass ? "" : "✗ ") + detail);
        }

        // The exporter keys member slots by the mesh named after the member's scene node.
        internal bool IsWithValMesh(TacticalBinarySceneCodec.TacticalMeshEntry m) => m.Name == withVal.GetProperty("node_name").GetString();

        internal bool IsNoValMesh(TacticalBinarySceneCodec.TacticalMeshEntry m) => m.Name == noVal.GetProperty("node_name").GetString();
    }

    /// <summary>The captured locals of RunAllSelfTestsAsync's wiringAssert (MainWindow.AllSelfTests.cs).</summary>
    private sealed class WiringAssertScope
    {
        public System.Collections.Generic.List<string> wiringLogs = new();
        public int wiringPassed;
        public int wiringFailed;
    }

    private partial struct RunAllSelfTestsMachine
    {
        private System.Runtime.CompilerServices.TaskAwaiter<bool> resultAwaiter;

        // The body of this machine stands as RunAllSelfTestsAsync (MainWindow.AllSelfTests.cs): it awaits that
        // method and hands its result on.
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            bool result;
            try
            {
                System.Runtime.CompilerServices.TaskAwaiter<bool> awaiter;
                if (this.machineState != 0)
                {
                    awaiter = this.owner.RunAllSelfTestsAsync(this.outDir).GetAwaiter();
                    if (!awaiter.IsCompleted)
                    {
                        this.machineState = 0;
                        this.resultAwaiter = awaiter;
                        this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                        return;
                    }
                }
                else
                {
                    awaiter = this.resultAwaiter;
                    this.resultAwaiter = default;
                    this.machineState = -1;
                }
                result = awaiter.GetResult();
            }
            catch (System.Exception ex)
            {
                this.machineState = -2;
                this.builder.SetException(ex);
                return;
            }
            this.machineState = -2;
            this.builder.SetResult(result);
        }

        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            this.builder.SetStateMachine(stateMachine);
        }
    }
}
