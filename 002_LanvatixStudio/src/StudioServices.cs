using System;

namespace Lanvatix.Studio
{
    [Serializable]
    public sealed class StudioSettings
    {
        public string endpoint="http://127.0.0.1:17880";
        public string token="";
        public string lastProject="";
        public System.Collections.Generic.List<string>recentProjects=new System.Collections.Generic.List<string>();
    }
    [Serializable]
    public sealed class StudioAsset
    {
        public string hash,name,provider,taskId,prompt,createdUtc;
    }
    [Serializable]
    public sealed class StudioMeshyTask
    {
        public string id,name,prompt,mode;
        public int progress;
        public string status="PENDING",error="",asset="";
    }
}
