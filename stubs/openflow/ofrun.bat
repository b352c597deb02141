#!/bin/sh
# Stand-in for ofrun.bat, the launcher of the OpenFOAM distribution openflow.zip (OpenFOAM is a host program
# and is not rebuilt): a POSIX sh script. Takes [-parallel MPIEXEC 20000000 "MPI ARGS"] OFDIR win EXEC CASEDIR,
# prints the command it stands for and leaves each step's trace in the case. No MPI is run.
mpi=""
if [ "$1" = "-parallel" ]; then
    mpi="$2 $4 "
    shift 4
fi
exec=$3
case=$4
echo "$mpi$exec -case $case${mpi:+ -parallel}"
case "$exec" in
    decomposePar)
        n=$(sed -n 's/^ *numberOfSubdomains *\([0-9]*\) *;.*/\1/p' "$case/system/decomposeParDict")
        i=0
        while [ "$i" -lt "$n" ]; do
            mkdir -p "$case/processor$i"
            i=$((i + 1))
        done
        ;;
    reconstructPar)
        ;;
    *)
        cp -r "$case/0" "$case/1"
        ;;
esac
