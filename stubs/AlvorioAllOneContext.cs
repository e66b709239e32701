// Stand-in for the all-in-one platform that collects the bid projects opened by exchange; the
// platform is another program, so this one only keeps the projects handed to it.
using System.Collections.Generic;
using TorveRex.Bizlogic.Entities;

namespace Stubs
{
    public class AlvorioAllOneContext
    {
        public readonly List<ProjectInfor> TBProjects = new List<ProjectInfor>();

        public void PushTBPrjPath(ProjectInfor project)
        {
            TBProjects.Add(project);
        }
    }
}
