/*
 * Names the selectable receive modes, including reversed CW and RTTY variants.
 */
namespace IC7300Sdr;

public enum RxMode { LSB, USB, CW, CWR, RTTY, RTTYR, AM, FM, WFM }
