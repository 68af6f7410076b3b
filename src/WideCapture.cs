/*
 * Two data records: image bytes with a factor, and an identifier-name pair.
 */
namespace CyteVan;

internal sealed record WideCapture(byte[] Image, double Factor);

internal sealed record LinkedViewOption(string Id, string Name);
