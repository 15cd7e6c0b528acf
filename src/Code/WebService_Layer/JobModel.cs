/*
 * Carries a job id and the job's counters, messages and problem codes. Because problematicEkbCodes
 * is a List<object>, it accepts JSON elements of any type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    public class JobModel
    {
        public string jobID { get; set; }
    }

    public class JobStatus
    {
        public int total { get; set; }
        public int success { get; set; }
        public int processed { get; set; }
        public List<object> problematicEkbCodes { get; set; }
        public List<string> messages { get; set; }
    }
}
