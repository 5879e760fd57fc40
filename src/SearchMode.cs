/*
 * Two search modes: Detective has the value zero and Open has one.
 */
namespace SoDCitizenSearch;

public enum SearchMode
{
    Detective = 0,
    Open = 1,
}
