# meny.d: dialog som öppnas från wlogin.d (inte fristående)
TEXT 1 0 0 0 0 0 200 | Meny för $ARGS (tillbaka $BACK)
PUSH 2 0 0 0 0 0 80 on=load:wlogin.d:0 | Till start
