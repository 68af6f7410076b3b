/*
 * Holds one reported plan problem, its suggested fix and a box.
 */
namespace CyteVan;

sealed record PlanIssue(string Problem, string Fix, int[] Box);
