/*
 * Three-way outcome of an operation or question: yes, no, or cancel.
 */
namespace SollaTia.Common
{
    public enum OperationVerdict
    {
        Yes,
        No,
        Cancel
    }
}
