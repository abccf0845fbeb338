# Stand-in for the product's GetCdInfo.ps1 (SafeCopy looks for it in UserUtils\CdDvdBluray\): the powershell.exe
# stand-in (stubs/CdTools) does its work, from the CD drive in the WMI repository.
