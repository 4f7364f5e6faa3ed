# Sample config: Invoke-DeviceRiskAssessment returns attributes of this machine.
function Invoke-DeviceRiskAssessment
{
    @{
        HostName = [System.Environment]::MachineName
        OSVersion = [System.Environment]::OSVersion.VersionString
        ExecutionPolicy = $env:PSExecutionPolicyPreference
    }
}
# SIG # Begin signature block
# MIICSAYJKoZIhvcNAQcCoIICOTCCAjUCAQExDTALBglghkgBZQMEAgEwCwYJKoZI
# hvcNAQcBoIIBfDCCAXgwggEfoAMCAQICFFlG94tDiph4nfEPJDaLlrdrfz5LMAoG
# CCqGSM49BAMCMBExDzANBgNVBAMMBlNhbXBsZTAgFw0yNjEyMTMxNTUwMThaGA8y
# MTI2MTExOTE1NTAxOFowETEPMA0GA1UEAwwGU2FtcGxlMFkwEwYHKoZIzj0CAQYI
# KoZIzj0DAQcDQgAEpx5NuSbsgjuBp9srUlyrQt0bwsSFnHqi2bdwfRxjxgC3tAsH
# F1tHJii6Yo4P60ukFKQTj5pJdkN0nxI8RjpjVKNTMFEwHQYDVR0OBBYEFKTTPz0g
# z9JbeV80Pa2tdjBcEKm8MB8GA1UdIwQYMBaAFKTTPz0gz9JbeV80Pa2tdjBcEKm8
# MA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDRwAwRAIge9uRq1JaCrE4T+Ro
# BoKu3R3V0GrFPiADIFwYg42l2oYCIHRJctG78NnC0t8WNf3t4IDZpy3hVnfkN3FD
# wC9ZRyHsMYGTMIGQAgEBMCkwETEPMA0GA1UEAwwGU2FtcGxlAhRZRveLQ4qYeJ3x
# DyQ2i5a3a38+SzALBglghkgBZQMEAgEwCgYIKoZIzj0EAwIERzBFAiAEp6WfnsbL
# lmPWIO5OhSyVG9gJNelEDzMMD79VHGFQLAIhALr69/jCr8hxDlakGuZV7iViwUdb
# B8gsYfuyMQEjWnMq
# SIG # End signature block
