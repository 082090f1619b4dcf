/*
 * Delegate receiving a background worker's completion arguments once a JSON fetch ends.
 */
using System.ComponentModel;

namespace SollaTia.Update
{
    public delegate void GetJsonAsyncCompleteHandler(object sender, RunWorkerCompletedEventArgs e);
}
