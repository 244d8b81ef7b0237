# info.d: fristående dialog (flaggan 0x1000 när den öppnas)
TEXT 1 0 0 0 0 0 200 | Info för $ARGS (tillbaka $BACK)
PUSH 2 0 0 0 0 0 80 on=load:wlogin.d:0 | Till start
